/// <summary>
/// App language. EN comes first, so it is the language until SetLanguage runs.
/// </summary>
public enum LanguageCode
{
    EN,
    FR,
    JA
}

public enum AddressType
{
    Billing,
    Shipping
}

/// <summary>
/// Camera rig of the training scene. Plain 2D is the default value, so a new SwitchRenderCamera
/// starts in 2D.
/// </summary>
public enum RenderingMode
{
    Standard2D,
    Active3D,
    Anaglyph,
    VR
}

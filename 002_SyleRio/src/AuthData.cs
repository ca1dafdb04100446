/// <summary>
/// Serializable holder for authentication fields: tokens, expiry values, session, user,
/// organization key, role, timestamps and an API URL.
/// </summary>
[System.Serializable]
public class AuthData
{
    public string access_token;
	public string token_type;
	public int expires_in;
    public string refresh_token;
    public string session_id;
    public string user_id;
    public string org_key;
    public string role;
    public string issued;
	public string expires;
    public string last_login;  
    public string last_impersonated_date;
    public string api_url;  
}

using UnityEngine;

/// <summary>
/// Base for the type-specific settings widgets. They edit the shared question in place.
/// </summary>
public abstract class EADBuilderQuestionWidget : MonoBehaviour
{
	/// <summary> The question we are manipulating </summary>
	protected EADQuestion _question;

	/// <summary>
	/// The ref only passes the reference. Later reassignment by the caller is not seen here.
	/// </summary>
	public virtual void Init(ref EADQuestion question)
	{
		_question = question;
	}
}

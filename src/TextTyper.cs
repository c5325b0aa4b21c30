using UnityEngine;
using UnityEngine.UI;

public class TextTyper : MonoBehaviour
{
	public int m_charsPerFrame = 2;
	public float m_fadeSpeed = 4.0f;

	string m_fullText = "";
	int m_typed = 0;
	bool m_visible = false;
	bool m_fade = false;

	// Shows or hides the text through the CanvasGroup on this object; showing it again types the
	// text out from the start.
	public void SetVisible( bool visible, bool fade )
	{
		if ( visible && !m_visible ) {
			m_typed = 0;
			Show();
		}
		m_visible = visible;
		m_fade = fade;
		if ( !fade ) {
			GetComponent<CanvasGroup>().alpha = visible ? 1.0f : 0.0f;
		}
	}

	// A new text keeps the count typed so far, so a message set every frame still types on.
	public void SetText( string text )
	{
		m_fullText = text;
		Show();
	}

	void Update()
	{
		CanvasGroup group = GetComponent<CanvasGroup>();
		if ( m_fade ) {
			group.alpha = Mathf.MoveTowards( group.alpha, m_visible ? 1.0f : 0.0f, Time.deltaTime * m_fadeSpeed );
		}
		if ( m_visible && m_typed < m_fullText.Length ) {
			m_typed = Mathf.Min( m_typed + m_charsPerFrame, m_fullText.Length );
			Show();
		}
	}

	void Show()
	{
		GetComponent<Text>().text = m_fullText.Substring( 0, Mathf.Min( m_typed, m_fullText.Length ) );
	}
}

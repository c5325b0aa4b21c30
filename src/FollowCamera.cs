using UnityEngine;

public class FollowCamera : MonoBehaviour
{
	public GameObject m_hudShake;
	public GameObject m_followObject;
	public float m_lerpSpeed = 10;
	public float m_rotLerpSpeed = 1;
	public float m_screenShakeAmount = 0.05f;
	public float m_wobbleAmount = 0.5f;
	public float m_boostAmount = 10;

	// determines zoom amount
	public bool Boosting { get; set; }

	// determines whether ship is sliding or wobbling
	public bool HasInput { get; set; }

	Vector3 m_hudInitPos;
	Vector3 m_hudOffset;
	Vector2I m_screenDims;

	// manages camera's position as it follows m_followObject
	void Start()
	{
		m_hudInitPos = m_hudShake.transform.position;
		
		Transform followTransform = m_followObject.transform;
		transform.position = followTransform.position;
		// The camera is turned 90 degrees from the followed object so the ship's up axis maps to
		// screen sideways.
		transform.rotation = followTransform.rotation * Quaternion.Euler(0, 0, 90);
		m_screenDims = new Vector2I(Screen.width, Screen.height);
	}

	// manages camera based on boost and input
	void Update()
	{
		// screen dims changed, probably due to change in fullscreen mode; update init pos
		if (Screen.width != m_screenDims.x || Screen.height != m_screenDims.y)
		{
			// Re-read only when the screen size changes, because shake offsets are added to this
			// resting position each frame; last frame's offset is taken off.
			m_hudInitPos = m_hudShake.transform.position - m_hudOffset;
			m_screenDims = new Vector2I(Screen.width, Screen.height);
		}

		Vector3 pos = transform.position;
		Transform followTransform = m_followObject.transform;
		Vector3 followPos = followTransform.position;
		float lerpMod = 1;
		if (Boosting)
		{
			followPos += followTransform.up * m_boostAmount;
			// Doubles the follow lerp rate while boosting so the camera keeps up with the forward
			// lead.
			lerpMod *= 2;
		}

		if (HasInput) // add auxiliary bounce when moving (i guess there is also a mod with boost, but it usually goes off before this matters)
		{
			float bounce = Mathf.Sin(Time.time) * m_wobbleAmount; // random sine bs
			followPos += followTransform.up * bounce;
		}

		pos = Vector3.Lerp(pos, followPos, Time.deltaTime * m_lerpSpeed * lerpMod);
		// Fixed depth; the background sizes itself from the camera's z in Start.
		pos.z = -12;
		// Reset every frame so shake offsets never accumulate.
		m_hudShake.transform.position = m_hudInitPos;
		m_hudOffset = Vector3.zero;
		// set random effect while boosting
		if (Boosting)
		{
			Vector2 randCir = UnityEngine.Random.insideUnitCircle;
			// Normalized, so the shake is always full strength in a random direction, not anywhere
			// inside the circle.
			randCir.Normalize();
			pos += (Vector3)randCir * m_screenShakeAmount;

			m_hudOffset = randCir;
			// avoid black screen effect
			m_hudShake.transform.position = m_hudInitPos + m_hudOffset;
		}
		transform.position = pos;

		Quaternion rot = transform.rotation;
		Quaternion followRot = followTransform.rotation * Quaternion.Euler(0, 0, 90);
		transform.rotation = Quaternion.Lerp(rot, followRot, Time.deltaTime * m_rotLerpSpeed);
	}
}

// The stand-in for the Unity engine: the UI and image-effect components the game sets. They only
// hold their state.
namespace UnityEngine.UI
{
	public class Text : Behaviour
	{
		public string text = "";
	}
}

namespace UnityEngine
{
	public class CanvasGroup : Component
	{
		public float alpha = 1;
	}
}

namespace UnityStandardAssets.ImageEffects
{
	using UnityEngine;

	public class ColorCorrectionCurves : MonoBehaviour
	{
		public AnimationCurve redChannel = AnimationCurve.Linear(0, 0, 1, 1);
		public AnimationCurve greenChannel = AnimationCurve.Linear(0, 0, 1, 1);
		public AnimationCurve blueChannel = AnimationCurve.Linear(0, 0, 1, 1);

		public void UpdateParameters()
		{
		}
	}

	public class MotionBlur : MonoBehaviour
	{
	}
}

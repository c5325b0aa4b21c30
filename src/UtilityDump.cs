/*
 * Unpacks a 32-bit ARGB value: 0x80FF0000 gives red at alpha 128.
 */
using UnityEngine;

public class UtilityDump
{
	public static Color32 ARGBToColor(uint ARGB)
	{
		byte a = (byte)((ARGB >> 24) & 0xFF);
		byte r = (byte)((ARGB >> 16) & 0xFF);
		byte g = (byte)((ARGB >> 8) & 0xFF);
		byte b = (byte)((ARGB >> 0) & 0xFF);

		return new Color32(r, g, b, a);
	}
}

/*
 * Runs the game without a display, driven by a script read from standard input. It builds either
 * the universe scene or, with --world, the world manager's standalone scene. Each input line then
 * sets the axes and keys and runs the number of frames it names. Every 50th frame, which is one
 * game second at 0.02 s a frame, it prints the time and the camera. In the universe scene it also
 * prints the HUD lines that changed since the last report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Does the Unity player's part: builds the game's scene and runs frames on scripted input read
/// from standard input, lines of "&lt;frames&gt; [left|right] [fire1] [fire2] [escape]".
/// </summary>
public static class Program
{
	public static void Main(string[] args)
	{
		List<string> options = new List<string>(args);
		// Stays null in --world mode, so Report prints only the time and camera line.
		GameManagerUniverse gmu = null;
		if (options.Contains("--world"))
		{
			SceneBuilder.BuildWorld(options.Contains("--play"), options.Contains("--can-die"), options.Contains("--cycle"),
				options.Contains("--force-bg"), Number(options, "--seed"), Number(options, "--area"));
		}
		else
		{
			gmu = SceneBuilder.BuildUniverse();
		}

		// The HUD lines printed last. It starts empty, so the first report prints every line.
		List<string> shown = new List<string>();
		string line;
		while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
		{
			// Text after '#' is dropped and blank lines are skipped: "30 right fire1 # jump" gives
			// ["30", "right", "fire1"].
			string[] words = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
			{
				continue;
			}
			List<string> keys = new List<string>(words);
			// Left wins when a line names both left and right.
			Input.SetAxis("Horizontal", keys.Contains("left") ? -1 : keys.Contains("right") ? 1 : 0);
			Input.SetAxis("Fire1", keys.Contains("fire1") ? 1 : 0);
			Input.SetAxis("Fire2", keys.Contains("fire2") ? 1 : 0);
			// Every input is set again on each line, so a key the line does not name is released.
			Input.SetKey("escape", keys.Contains("escape"));
			// The first word must be an integer frame count; int.Parse throws on anything else.
			int frames = int.Parse(words[0], CultureInfo.InvariantCulture);
			for (int i = 0; i < frames && !Engine.QuitRequested; i++)
			{
				Engine.RunFrame();
				// FrameCount counts from Engine.Reset, so reports fall at 1 s, 2 s and so on.
				if (Engine.FrameCount % 50 == 0)
				{
					Report(gmu, shown);
				}
			}
		}
	}

	static int Number(List<string> options, string name)
	{
		int i = options.IndexOf(name);
		// Gives -1 when the option is absent or is the last argument; a value that is not an
		// integer throws.
		return i >= 0 && i + 1 < options.Count ? int.Parse(options[i + 1], CultureInfo.InvariantCulture) : -1;
	}

	// The time and the camera once a game second, then the HUD lines that changed.
	static void Report(GameManagerUniverse gmu, List<string> shown)
	{
		Transform camera = Camera.main.transform;
		Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "t={0:F0}s camera ({1:F1}, {2:F1}) angle {3:F0}",
			Time.time, camera.position.x, camera.position.y, camera.rotation.eulerAngles.z));
		if (gmu == null)
		{
			return;
		}
		List<string> hud = SceneBuilder.Hud(gmu);
		for (int i = 0; i < hud.Count; i++)
		{
			// Lines are compared by position, so a changed line, or a line past the end of the old
			// list, is printed.
			if (i >= shown.Count || shown[i] != hud[i])
			{
				Console.WriteLine("  " + hud[i]);
			}
		}
		shown.Clear();
		shown.AddRange(hud);
	}
}

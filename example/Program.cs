// The start: does the engine's part for the launcher, as its scene would, and runs the player loop until it quits.
// Each line typed on standard input clicks the button of that caption.
using System;
using System.Threading;
using UnityEngine;

public static class Program
{
	public static Updater CreateUpdater()
	{
		Updater updater = new Updater();
		foreach (var field in typeof(Updater).GetFields())
		{
			if (field.FieldType == typeof(Texture))
				field.SetValue(updater, new Texture { name = field.Name });
		}
		updater.m_gStyleWindows = new GUIStyle();
		return updater;
	}

	static void Main()
	{
		PlayerLoop loop = new PlayerLoop(CreateUpdater());
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
				PlayerLoop.Clicks.Enqueue(line);
		}) { IsBackground = true }.Start();
		loop.Run();
	}
}

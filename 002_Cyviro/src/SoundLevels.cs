using UnityEngine;
using UnityEngine.Audio;

namespace Cyviro
{
// The volume of each kind of sound, as a fraction from 0 to 1, read from the saved preferences
public static class SoundLevels
{
 /// <summary>
 /// Steps 0 to 4, so a level of 3 gives 0.75; muting or turning sound off makes every level 0.
 /// </summary>
 public static float Master { get { return PrototypeArena.Muted || !Preferences.Flag("Cyviro.Sound", true)
  ? 0 : Preferences.Number("Cyviro.Volume", 4) / 4f; } }
 /// <summary>
 /// Each kind is a fraction of Master, so Master at 0.5 and effects at 2 gives 0.25.
 /// </summary>
 public static float Effects { get { return Master * Preferences.Number("Cyviro.EffectsVolume", 4) / 4f; } }

// The music starts at three steps of four
 public static float Music { get { return Preferences.Flag("Cyviro.Music", true)
   ? Master * Preferences.Number("Cyviro.MusicVolume", 3) / 4f : 0; } }
 public static float Ambient { get { return Master * Preferences.Number("Cyviro.AmbientVolume", 4) / 4f; } }
}


// How hard the image is graded, as three levels kept with the preferences
public static class ContrastLevel
{
 public const int Levels = 3;

 public const float GradeStep = 14;

 // The saved level, kept between 0 and Levels - 1
 public static int Now { get { return Mathf.Clamp(Preferences.Number("Cyviro.Contrast", 0), 0, Levels - 1); }
  set { Preferences.Set("Cyviro.Contrast", value); } }
}
}

using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Cyviro
{

// Turns off the hotkeys that switch on Sticky Keys, Toggle Keys and Filter Keys while the game has
// focus, and puts the settings back as they were read when it loses focus or quits
public static class ShortcutKeys
{

/// <summary>
/// Matches STICKYKEYS and TOGGLEKEYS: a size followed by flags.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct Keys { public uint Size, Flags; }
[StructLayout(LayoutKind.Sequential)] struct FilterKeys { public uint Size, Flags, Wait, Delay, Repeat, Bounce; }

/// <summary>
/// SPI_GET/SET codes for FILTERKEYS, TOGGLEKEYS and STICKYKEYS.
/// </summary>
const uint GetFilter = 50, SetFilter  = 51, GetToggle = 52, SetToggle  = 53, GetSticky = 58, SetSticky = 59;
const uint On = 1, Shortcut = 4, Confirm = 8;     // SKF_*, TKF_*, FKF_*

[DllImport("user32.dll", EntryPoint = "SystemParametersInfo")] static extern bool SystemParametersInfo(uint action, uint size, ref Keys value, uint save);
[DllImport("user32.dll", EntryPoint = "SystemParametersInfo")] static extern bool SystemParametersInfo(uint action, uint size, ref FilterKeys value, uint save);

static Keys sticky, toggle;
static FilterKeys filter;
static bool read, held;


// Reads the settings as they stood before the game touched them
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
static void Begin()
 {
  // Windows' own settings: elsewhere there is no user32 to ask.
  if(!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))return;
  sticky.Size = toggle.Size                    = (uint)Marshal.SizeOf(typeof(Keys));
  filter.Size                                  = (uint)Marshal.SizeOf(typeof(FilterKeys));

  // Non-short-circuit "&", so all three reads are tried even if one of them fails.
  read = SystemParametersInfo(GetSticky, sticky.Size,   ref sticky, 0)
       & SystemParametersInfo(GetToggle, toggle.Size,   ref toggle, 0)
       & SystemParametersInfo(GetFilter, filter.Size,   ref filter, 0);
  // If any read fails, nothing is ever written, so settings that were never read are never
  // overwritten.
  if(!read)return;

  Application.focusChanged += Hold;
  Application.quitting     += () => Hold(false);
  Hold(Application.isFocused);
 }

// While the game has focus the hotkeys are turned off, unless their feature is already on; otherwise
// the settings read at the start are put back
static void Hold(bool off)
 {
  // Skips repeated calls with the same state, so the settings are written only when focus really
  // changes.
  if(!read || off == held)return;
  held = off;

  // Copies are changed, so the saved originals stay intact for restoring later.
  Keys s = sticky; Keys t = toggle; FilterKeys f = filter;
  if(off)                     // A feature that is already on keeps its hotkey
   { if((s.Flags & On) == 0)s.Flags &= ~(Shortcut | Confirm);
    if((t.Flags & On) == 0)t.Flags &= ~(Shortcut | Confirm);
    if((f.Flags & On) == 0)f.Flags &= ~(Shortcut | Confirm);
   }
  // The last argument 0 neither saves to the user profile nor broadcasts, so only this session
  // changes.
  SystemParametersInfo(SetSticky, s.Size, ref s, 0);
  SystemParametersInfo(SetToggle, t.Size, ref t, 0);
  SystemParametersInfo(SetFilter,  f.Size, ref f, 0);
 }

}

}

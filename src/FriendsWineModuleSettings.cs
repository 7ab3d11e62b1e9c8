/*
 * Mod options: a toggle button bound to the right stick or F8 by default, and a 0–10 volume that
 * the audio divides by ten.
 */
using Microsoft.Xna.Framework.Input;
namespace Celeste.Mod.FriendsWine;

[SettingName("modoptions_friendswine_title")]
public class FriendsWineModuleSettings : EverestModuleSettings
{
    [DefaultButtonBinding(Buttons.RightStick, Keys.F8)]
    [SettingName("modoptions_friendswine_toggle")]
    public ButtonBinding ToggleEffect { get; set; } = new ButtonBinding();

    [SettingRange(0, 10)]
    [SettingName("modoptions_friendswine_volume")]
    public int Volume { get; set; } = 5;
}

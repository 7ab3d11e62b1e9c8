/*
 * Empty session type; the module keeps no per-session state.
 */
namespace Celeste.Mod.FriendsWine;

public class FriendsWineModuleSession : EverestModuleSession
{
}

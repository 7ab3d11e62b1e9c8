/*
 * Empty save data type; the module keeps no per-save state.
 */
namespace Celeste.Mod.FriendsWine;

public class FriendsWineModuleSaveData : EverestModuleSaveData
{
}

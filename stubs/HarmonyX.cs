// Stand-in for the two HarmonyX members that src/ calls, added as extension members on Lib.Harmony's Harmony,
// which does the patching.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    extension(Harmony)
    {
        /// <summary>Creates a Harmony instance with the given id and applies the patches that the type declares.</summary>
        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
        {
            Harmony harmony = new(harmonyInstanceId);
            harmony.CreateClassProcessor(type).Patch();
            return harmony;
        }
    }

    extension(Harmony harmony)
    {
        /// <summary>Removes every patch made under this instance's id, and only those.</summary>
        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
    }
}

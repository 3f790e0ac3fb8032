// Stand-in for the Wwise sound engine: it plays nothing and keeps the banks asked for.
using System.Collections.Generic;

public static class AkSoundEngine
{
    public static readonly List<string> banksLoaded = new List<string>();

    public static void LoadBank(string name, out uint bankId)
    {
        banksLoaded.Add(name);
        bankId = (uint)banksLoaded.Count;
    }
}

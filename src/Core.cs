using MelonLoader;
using S1API.GameTime;

[assembly: MelonInfo(typeof(BrineRo.Core), "BrineRo", "1.0.0", "BrineRo")]

namespace BrineRo;

/// <summary>The mod's start: MelonLoader creates it, and it hands the game's clock and scenes to Heat.</summary>
public class Core : MelonMod
{
    public static MelonLogger.Instance Log { get; private set; }

    /// <summary>Logs only while the DebugLogs preference is on.</summary>
    public static void Debug(string text)
    {
        if (Settings.DebugLogs) Log.Msg(text);
    }

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Settings.Load();
        Lang.Load(Settings.Language);
        TimeManager.OnHourPass += Heat.OnHour;
        TimeManager.OnDayPass += Heat.OnDay;
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        if (sceneName == "Main") Heat.Attach();
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        if (sceneName == "Menu") Heat.Detach();
    }

    public override void OnUpdate() => Sync.Update();
}

// Stand-in for the game: its weather (the fog the environment keeps on), logging out of a world
// and entering one again in the same process.
using UnityEngine;

// The environment sets the fog every frame: always on, thin in clear weather, thick in fog.
public partial class Weather : MonoBehaviour
{
    public static Weather instance;
    internal bool m_fog;

    void Awake() => instance = this;

    void Update()
    {
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Exponential;
        RenderSettings.fogDensity = m_fog ? 0.05f : 0.001f;
    }
}

public static partial class GameWorld
{
    // Logging out: the scene of network objects shut down, the world saved, and the world's
    // scene destroyed (the session lets the world go with it).
    public static void Leave()
    {
        if (ZNetScene.instance == null) return;
        ZNetScene.instance.Shutdown();
        if (ZNet.instance.IsServer()) ZDOMan.instance.Save();
        foreach (GameObject go in s_scene) Object.Destroy(go);
    }

    // weather clear|fog. logout. enter WORLD: a world of this root, made as at the start.
    static bool Session(string[] w)
    {
        if (w[0] == "weather" && w.Length == 2 && (w[1] == "clear" || w[1] == "fog"))
        {
            Weather.instance.m_fog = w[1] == "fog";
            Reply("weather: " + w[1]);
        }
        else if (w[0] == "logout" && w.Length == 1)
        {
            string name = ZNet.World?.m_name;
            Leave();
            // The game's menu comes between: the next line runs a second later.
            GameMain.s_waitUntil = Time.time + 1f;
            Reply(name == null ? "logout: not in a world" : "logout: left " + name);
        }
        else if (w[0] == "enter" && w.Length == 2)
        {
            if (ZNetScene.instance != null) { Reply("enter: logout first"); return true; }
            s_options.World = w[1];
            s_options.Connect = null;
            Create(s_options);
            Reply("enter: in " + w[1]);
        }
        else return false;
        return true;
    }
}

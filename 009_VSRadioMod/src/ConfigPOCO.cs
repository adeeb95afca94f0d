/*
 * Client-side mod settings persisted as VSRadioMod.json. Load reads the file and falls back to
 * defaults when reading throws or yields null, then saves at once so the file exists on disk.
 */
using Vintagestory.API.Client;

namespace VSRadioMod;

public class ConfigPOCO
{
    const string configFileName = "VSRadioMod.json";
    private ICoreClientAPI api;

    public int Volume { get; set; } = 100;
    public bool ShowExceptions { get; set; } = false;
    public bool ShowExceptionsWithAutoReconnect { get; set; }
    public bool ShowHelpMessageOnEnter { get; set; } = true;

    public void Save()
    {
        api.StoreModConfig(this, configFileName);
    }
    public static ConfigPOCO Load(ICoreClientAPI api)
    {
        ConfigPOCO? config = null;
        try
        {
            config = api.LoadModConfig<ConfigPOCO>(configFileName);
        }
        catch { }
        finally
        {
            config ??= new ConfigPOCO();
            // Save needs this api, so only an instance returned by Load can save itself.
            config.api = api;
            config.Save();
        }

        return config;
    }
}

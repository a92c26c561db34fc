/*
 * Stand-in for BepInEx's PluginInfo (BepInEx): the chainloader's record of one loaded plug-in. The
 * plug-in only looks records up by GUID, so the record itself holds nothing here.
 */
namespace BepInEx
{
    public class PluginInfo
    {
    }
}

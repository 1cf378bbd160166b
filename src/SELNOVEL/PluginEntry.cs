/*
 * Hooks the plugin into AutoCAD's load and unload: startup loads the custom standards, starts
 * licensing, then builds the ribbon; shutdown removes the ribbon.
 */
using Autodesk.AutoCAD.Runtime;
using QuareRio.SELNOVEL.Help;
using QuareRio.SELNOVEL.Licensing;
using QuareRio.SELNOVEL.Ribbon;
using QuareRio.SELNOVEL.Services;

namespace QuareRio.SELNOVEL;

public sealed class PluginEntry : IExtensionApplication
{
    public void Initialize()
    {
        CustomStandardStore.Load();
        LicenseService.Bootstrap();
        QuareRioRibbon.Initialize();
    }

    public void Terminate()
        => QuareRioRibbon.Terminate();
}

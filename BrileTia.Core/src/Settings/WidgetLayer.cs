/*
 * Widget layering options; OnDesktop is value zero and so the default.
 */
namespace BrileTia.Core.Settings
{
    public enum WidgetLayer { OnDesktop, OnTop, Normal }
}

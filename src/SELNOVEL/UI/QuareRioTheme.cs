/*
 * Lists six theme choices, with Light at implicit value 0 and LightNative at 5.
 */
namespace QuareRio.SELNOVEL.UI;

internal enum QuareRioTheme
{
    Light,
    Light2,
    Dark,
    Dark2,
    Dark3,
    LightNative
}

/*
 * Lists three spec standards; MODON, NWC and Custom take implicit values 0, 1, 2.
 */
namespace QuareRio.SELNOVEL.Services;

public enum SpecStandard
{
    MODON,
    NWC,
    Custom
}

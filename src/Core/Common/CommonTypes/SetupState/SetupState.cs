/*
 * Two modes the setup runs in: installing or updating.
 */
namespace ImprovedSetup.Core.Common.CommonTypes.SetupState
{
    public enum SetupState
    {
        Installing,
        Updating
    }
}

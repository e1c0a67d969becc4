/*
 * Keeps the most recent screen passed to OnScreenChanged in a static property, which stays null
 * until the first call.
 */
namespace Resto.Front.Api.DravoRia.Helpers
{
    using Resto.Front.Api.Data.Screens;

    internal static class CurrentScreenInfo
    {
        public static IScreen ScreenState { get; private set; }

        public static void OnScreenChanged(IScreen eventArg)
        {
            ScreenState = eventArg;
        }
    }
}

// Stand-in for the commercial Chilkat .NET library, which can't be had (see stubs/Chilkat/Chilkat.csproj).
// Chilkat's unlock is a purchase check and it stays in force: no unlock code is accepted, so the components
// are never unlocked, and every member that would connect, log in, fetch or send refuses with this text.
namespace Chilkat
{
    internal static class Licence
    {
        internal const string NotUnlocked = "the component is not unlocked: its unlock is a purchase check and this stand-in accepts no unlock code, so nothing is connected, logged in, fetched or sent.";

        internal static string Refusal(string method)
        {
            return method + ": " + NotUnlocked;
        }
    }
}

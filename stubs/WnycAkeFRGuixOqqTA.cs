// Stand-in for the obfuscator's runtime: HubInstance.MGTvj4lzhuWjE is its start-up hook, called
// before the protected classes run. Nothing is protected here, so it does nothing.
namespace WnycAkeFRGuixOqqTA
{
    public static class HubInstance
    {
        public static void MGTvj4lzhuWjE() { }
    }
}

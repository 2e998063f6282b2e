// Stand-in for the loader module of the other instrument family, which the Loaders section of
// LoaderConfig.xml names and LoaderUtility loads with Assembly.LoadFile from its BinDirectory.
// It loads its instruments the way the default loader does.
namespace Waters.DALLENOR
{
    public class AllianceLoader : ElleRel
    {
    }
}

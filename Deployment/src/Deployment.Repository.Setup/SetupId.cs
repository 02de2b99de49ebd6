/*
 * Names one setup version by its setup key and version.
 */
namespace Deployment.Repository.Setup;

public class SetupId : ArtifactId<SetupKey, SetupVersion>
{
    public SetupId(SetupKey key, SetupVersion version) : base(key, version)
    {
    }
}

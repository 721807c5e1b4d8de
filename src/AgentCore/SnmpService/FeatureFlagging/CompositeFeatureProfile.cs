namespace AgentCore.SnmpService.FeatureFlagging
{
    // The features switched on for this build: none is flagged yet.
    public class CompositeFeatureProfile
    {
    }
}

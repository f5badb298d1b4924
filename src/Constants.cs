/// <summary>
/// Resource paths shared by the sample collaboration code.
/// </summary>
public static class Constants
{
    public static class Collaboration
    {
        /// <summary>The avatar each participant instantiates over the network.</summary>
        public const string ROBO_HEAD_NETWORK = "Collaboration/RoboHeadAvatar";

        /// <summary>The network object that syncs a loaded model's holder.</summary>
        public const string kNetworkModelName = "Collaboration/NetworkModelHolder";
    }
}

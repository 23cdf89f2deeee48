using Mafi.Core.Factory.Transports;
using Mafi.Unity.Ui.Controllers;

namespace CheatPP
{
    /// <summary>What the depth labels need to know of the game's transport build tool.</summary>
    internal static class PipeDepthLabelBridge
    {
        internal static TransportBuildController Controller;

        public static bool IsActive() => Controller != null && Controller.IsActive;

        public static bool CurrentProtoIsPipe() => Controller != null && IsPipeProto(Controller.CurrentProto.ValueOrNull);

        public static bool IsPipeProto(TransportProto proto) => UndergroundPipesPatch.IsPipeProto(proto);
    }
}

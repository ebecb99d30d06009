// Stand-in for the Godot SDK's source generator: in the real build it writes this part, a StringName
// for each method of NetworkManager that Rpc and RpcId name.
using Godot;

namespace BlastGrid.Net
{
    public partial class NetworkManager
    {
        public class MethodName
        {
            public static readonly StringName RegisterPlayer = "RegisterPlayer";
            public static readonly StringName UpdateLobby = "UpdateLobby";
            public static readonly StringName BeginMatch = "BeginMatch";
            public static readonly StringName SubmitInput = "SubmitInput";
            public static readonly StringName NotifyReturnToLobby = "NotifyReturnToLobby";
            public static readonly StringName ReceiveSnapshot = "ReceiveSnapshot";
        }
    }
}

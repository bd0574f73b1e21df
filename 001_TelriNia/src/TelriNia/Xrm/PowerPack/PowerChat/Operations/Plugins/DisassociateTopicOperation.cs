using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerChat.Operations.Plugins
{
    public partial class DisassociateTopicOperation : IPlugin
    {
    }
}

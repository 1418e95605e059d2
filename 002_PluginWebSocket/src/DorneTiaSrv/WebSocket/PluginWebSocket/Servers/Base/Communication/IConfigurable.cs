namespace PluginWebSocket.Servers.Base.Communication
{
    public interface IConfigurable<TConfiguration>
    {
        TConfiguration Configuration { get; }
    }
}

 namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
    /// Interface that can be implemented by server connector extender to enable
    /// passing parameter information to different levels of the connection (most importantly
    /// to the end-user to display error messages).
    /// </summary>
    public interface IServerConnectorExtender
    {
        /// <summary>
        /// Called before the connection is made.
        /// </summary>
        /// <param name="serverConnection"></param>
        /// <returns>True to connect, false to cancel the connection attempt.</returns>
        bool PrepareServerConnection(ServerConnection serverConnection);

        /// <summary>
        /// Called if the connection couldn't be established.
        /// 
        /// When called, the server connection will already have finished disconnecting.
        /// </summary>
        /// <param name="serverConnection"></param>
        void PreparedServerConnectionFailed(ServerConnection serverConnection);

        /// <summary>
        /// Called after the server has been disconnected. 
        /// 
        /// When called the server connection will have finished disconnecting.
        /// </summary>
        /// <param name="serverConnection"></param>
        void ServerDisconnected(ServerConnection serverConnection); 
    }
}

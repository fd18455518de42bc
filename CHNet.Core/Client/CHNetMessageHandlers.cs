/*
 * Maps message types to parameterless handlers, and keeps in NetworkContext the packet and peer
 * being handled so those handlers can read their payload. Registering a type again replaces its
 * handler, and a lookup for an unknown type returns null. ServerInfo2 only holds server listing
 * fields.
 */
using System.Collections.Generic;
using System.Net;
using StrikeCore.Logging;
using LiteNetLib;

public class MessageDispatcher
{
	private Dictionary<MessageType, MessageHandler> handlers;

	/// <summary>
	/// A second registration for the same type is logged and replaces the first, so the last
	/// handler registered wins.
	/// </summary>
	public void RegisterHandler( MessageType messageType, MessageHandler handler )
	{
		if( handlers.ContainsKey( messageType ) )
		{
			Log.LogInfo( "Replacing handler for: {0}", messageType );
			handlers.Remove( messageType );
		}
	
		handlers.Add( messageType, handler );
	}

	public MessageDispatcher()
	{
		handlers = new Dictionary<MessageType, MessageHandler>();
	}

   public MessageHandler GetHandler( MessageType messageType )
	{
		handlers.TryGetValue(messageType, out MessageHandler handler);
		return handler;
	}
}

public class NetworkContext
{
    public NetReader Source;
    public NetPeer ActivePeer;

    /// <summary>
    /// Reads from whatever packet Source currently holds and fills the given message in place.
    /// </summary>
    public void Read<Message>(Message message) where Message : IMessage
    {
        message.Read(Source);
    }
}

public class ServerInfo2
{
	private string name;
	private string hostName;
	private ushort port;
	private bool isPrivate;
	public IPEndPoint Endpoint;
	private string description = "";
	
	
	public string HostName { get { return hostName; } set { hostName = value; } }
	public string Description { get { return description; } set { description = value; } }
	public string Name { get { return name; } set { name = value; } }
	public ushort Port { get { return port; } set { port = value; } }
	public bool IsPrivate { get { return isPrivate; } set { isPrivate = value; }}
}

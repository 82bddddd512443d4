/*
 * Inserts a ClientSink into a remoting client channel chain by wrapping the sink that the next
 * provider creates. Next must be assigned before CreateSink runs; the constructor arguments and
 * channel data are ignored.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Permissions;

namespace Codice.Channels
{
  public class ClientSinkProvider : IClientChannelSinkProvider
  {
    public IClientChannelSinkProvider Next
    {
      [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
      get
      {
        return nextProvider;
      }

      [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
      set
      {
        nextProvider = value;
      }
    }

    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
    public IClientChannelSink CreateSink( IChannelSender channel,
      String url,
      Object remoteChannelData )
    {
      // The rest of the chain is built first so the new ClientSink has a sink to forward to; a
      // null nextProvider throws NullReferenceException here.
      IClientChannelSink nextSink = nextProvider.CreateSink(channel, url, remoteChannelData);
      return new ClientSink( nextSink );
    }

    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
    public void GetChannelData(IChannelDataStore channelData)
    {}

    public ClientSinkProvider( IDictionary properties, ICollection providerData )
    {
    }

    private IClientChannelSinkProvider nextProvider;
  }
}

/*
 * Base for networks that hold one session. Connecting is allowed only while there is no session, a
 * derived class supplies the session through CreateSession, and disposing that session disconnects
 * the network. Connect failures are traced and reported asynchronously through the synchronizing
 * object. Two ApplicationProtocolFactory instances are created: one goes to the document builder,
 * and this class keeps the other for security and the public property.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using Obtanix.DataAccess;
using static Obtanix.DataAccess.Status;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Parameter;

namespace Obtanix.Servlink
{
   public abstract class SingleSessionNetwork : NetworkBase
   {
      private readonly IApplicationProtocolFactory _applicationProtocolFactory;

      protected SingleSessionNetwork(ISynchronizeInvoke synchronizingObject, INetworkPropertiesStore propertiesStore)
         : base(synchronizingObject, new ParameterDocumentBuilder(new ApplicationProtocolFactory(synchronizingObject)), propertiesStore)
      {
         _applicationProtocolFactory = new ApplicationProtocolFactory(synchronizingObject);
      }

      public override bool CanConnect
      {
         get { return Sessions.Length == 0; }
      }

      /// <summary>
      /// Connect does not check CanConnect itself.
      /// </summary>
      public override void Connect(bool interfaceDescriptionRequired, Action<string> connectFailed)
      {
         try
         {
            var session = CreateSession(interfaceDescriptionRequired, SynchronizingObject);
            AddSession(session);
            SignalStatusChanged();
         }
         catch (Exception ex)
         {
            var message = "Unable to connect to: " + ToString() + "\n";
            Trace.WriteLine(message + ex, "Servlink");
            // Both callbacks are queued through BeginInvoke rather than called directly;
            // connectFailed receives this network's ToString as its argument.
            SynchronizingObject.BeginInvoke(connectFailed, new object[] {ToString()});
            SynchronizingObject.BeginInvoke((Action) SignalDisconnected, new object[] {});
         }
      }

      /// <summary>
      /// Disposal of any session disconnects the whole network.
      /// </summary>
      protected override void SessionDisposed(Obtanix.DataAccess.ISession session)
      {
         Disconnect();
      }

      protected abstract ISession CreateSession(bool interfaceDescriptionRequired, ISynchronizeInvoke synchronizingObject);

      public override bool IsSingleDeviceNetwork
      {
         get { return true; }
      }

      public override IParameterPollingGroup CreatePollingGroup()
      {
         return new ParameterPollingGroup(SynchronizingObject);
      }

      public override IApplicationProtocolFactory ApplicationProtocolFactory
      {
         get { return _applicationProtocolFactory; }
      }

      protected override ISecurity CreateSecurity(Obtanix.DataAccess.ISession session)
      {
         return _applicationProtocolFactory.CreateSecurity(session);
      }
   }
}

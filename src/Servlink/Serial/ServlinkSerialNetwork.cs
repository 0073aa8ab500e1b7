/*
 * Represents each serial port on the machine as a single-session network named after its port.
 * Baud-rate settings are kept in a properties store under the port name and decide which rates a
 * new session is given. Each session is built from a ConnectionBuilder over the shared serial
 * client. From the first CreateSession until disposal, Debug diagnostics from the client are
 * written to the trace.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using Obtanix.DataAccess;

namespace Obtanix.Servlink.Serial
{
   public sealed class ServlinkSerialNetwork : SingleSessionNetwork
   {
      private readonly string _portName;
      private readonly SharedSerialClient _sharedSerialClient;
      private NetworkProperties _properties;

      public static IEnumerable<INetwork> CreateNetworks(INetworkPropertiesStore propertiesStore,
         SharedSerialClient sharedSerialClient, ISynchronizeInvoke synchronizingObject)
      {
         // Duplicate port names give one network each. Select is deferred, so new network objects
         // are created every time the result is enumerated.
         var portNames = SerialPort.GetPortNames().Distinct();
         return portNames.Select(portName =>
            new ServlinkSerialNetwork(sharedSerialClient, portName, propertiesStore, synchronizingObject));
      }

      public ServlinkSerialNetwork(SharedSerialClient sharedSerialClient, string portName,
         INetworkPropertiesStore propertiesStore, ISynchronizeInvoke synchronizingObject)
         : base(synchronizingObject, propertiesStore)
      {
         _sharedSerialClient = sharedSerialClient;
         _portName = portName;
         // _portName must be set first because ToString is the store key. Without stored settings,
         // auto-detection is the default, and the stored object must be a NetworkProperties for
         // the cast.
         _properties = (NetworkProperties) PropertiesStore.GetNetworkProperties(ToString(), new NetworkProperties(BaudRateMode.AutoDetection));
         _properties.PropertyChanged += Properties_PropertyChanged;
      }

      public override void Dispose()
      {
         base.Dispose();
         _sharedSerialClient.DiagnosticEvent -= DiagnosticEvent;
         // Detaches the handlers attached in CreateSession and the constructor.
         _properties.PropertyChanged -= Properties_PropertyChanged;
      }

      protected override ISession CreateSession(bool interfaceDescriptionRequired, ISynchronizeInvoke synchronizingObject)
      {
         // Removing before adding keeps exactly one subscription across repeated sessions.
         _sharedSerialClient.DiagnosticEvent -= DiagnosticEvent;
         _sharedSerialClient.DiagnosticEvent += DiagnosticEvent;
         try
         {
            var connectionBuilder = new ConnectionBuilder(_sharedSerialClient, _portName, _properties.BaudRates, synchronizingObject);
            return new Session(interfaceDescriptionRequired, connectionBuilder);
         }
         catch
         {
            // The subscription is undone before rethrowing so that the base class's Connect can
            // report the failure.
            _sharedSerialClient.DiagnosticEvent -= DiagnosticEvent;
            throw;
         }
      }

      public override bool SupportsApplicationLoading
      {
         get { return true; }
      }

      [Browsable(false)]
      public override INetworkProperties Properties
      {
         get { return _properties; }
      }

      public override String ToString()
      {
         return _portName;
      }

      private void DiagnosticEvent(DiagnosticEventEnum diagnosticEvent, string message)
      {
         if (diagnosticEvent == DiagnosticEventEnum.Debug)
            Trace.WriteLine(message);
      }

      [Serializable]
      public sealed class NetworkProperties : INetworkProperties
      {
         /// <summary>
         /// Handlers are excluded from serialization, so a deserialized instance starts with no
         /// subscribers.
         /// </summary>
         [NonSerialized]
         private Action _propertyChanged;
         private BaudRateMode _baudRateMode;
         /// <summary>
         /// The full set, highest first, is returned in AutoDetection mode.
         /// </summary>
         private static readonly int[] AllBaudRates = new[] {115200, 57600, 38400, 19200, 9600};

         public event Action PropertyChanged
         {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
         }

         public NetworkProperties(BaudRateMode baudRate)
         {
            _baudRateMode = baudRate;
         }

         public BaudRateMode BaudRateMode
         {
            get { return _baudRateMode; }
            set
            {
               _baudRateMode = value;
               SignalPropertyChanged();
            }
         }

         public int[] BaudRates
         {
           get { 
             if (_baudRateMode == BaudRateMode.AutoDetection)
                return AllBaudRates;
             // Any other mode's numeric value is used as the single baud rate; AreValid checks
             // that the stored value is a defined member.
             return new []{(int)_baudRateMode};
           }
         }

        public bool AreValid
        {
            get { return Enum.IsDefined(typeof (BaudRateMode),_baudRateMode); }
        }

        private void SignalPropertyChanged()
         {
            if (_propertyChanged != null) _propertyChanged();
         }
      }
   }
}

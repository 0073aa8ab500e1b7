using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.Servlink.Parameter;
using Obtanix.Servlink.Serial;
using Obtanix.Servlink.Telephone;

namespace Obtanix.Servlink.Serial
{
   public sealed class TelephoneNetwork : SingleSessionNetwork
   {
      private const string TraceCategory = "Servlink Telephone";

      private readonly SharedSerialClient _sharedSerialClient;
      private readonly string _tapiLineName;
      private NetworkProperties _properties;

      public static IList<INetwork> CreateNetworks(INetworkPropertiesStore propertiesStore, SharedSerialClient sharedSerialClient, ISynchronizeInvoke synchronizingObject)
      {
         try
         {
            // Failure to enumerate telephony lines is traced and yields no networks instead of
            // throwing.
            var lineNames = TapiManager.GetDataModemLineNames();
            return Array.ConvertAll(lineNames,
               lineName => new TelephoneNetwork(sharedSerialClient, lineName, propertiesStore, synchronizingObject));
         }
         catch (Exception ex)
         {
            Trace.WriteLine(ex, TraceCategory);
            return new INetwork[] {};
         }
      }

      public TelephoneNetwork(SharedSerialClient sharedSerialClient, string tapiLineName, INetworkPropertiesStore propertiesStore,
         ISynchronizeInvoke synchronizingObject)
         : base(synchronizingObject, propertiesStore)
      {
         _sharedSerialClient = sharedSerialClient;
         _tapiLineName = tapiLineName;
         // Properties are stored under the line name. An empty phone number is the default, so new
         // lines start invalid.
         _properties = (NetworkProperties) PropertiesStore.GetNetworkProperties(ToString(), new NetworkProperties());
         _properties.PropertyChanged += Properties_PropertyChanged;
      }

      public override void Dispose()
      {
         base.Dispose();
         _sharedSerialClient.DiagnosticEvent -= DiagnosticEvent;
         _properties.PropertyChanged -= Properties_PropertyChanged;
      }

      protected override ISession CreateSession(bool interfaceDescriptionRequired, ISynchronizeInvoke synchronizingObject)
      {
         // Removing before adding keeps exactly one subscription across repeated CreateSession
         // calls.
         _sharedSerialClient.DiagnosticEvent -= DiagnosticEvent;
         _sharedSerialClient.DiagnosticEvent += DiagnosticEvent;
         try
         {
            // The telephone ConnectionBuilder constructor leaves baud rates null, which selects
            // OpenTelephoneSession.
            var connectionBuilder = new ConnectionBuilder(_sharedSerialClient, _tapiLineName, _properties.PhoneNumber, synchronizingObject);
            return new Session(interfaceDescriptionRequired, connectionBuilder);
         }
         catch
         {
            // Undoes the subscription if building the session fails, then rethrows.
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

      public override string ToString()
      {
         return _tapiLineName;
      }

      public void DiagnosticEvent(DiagnosticEventEnum diagnosticEvent, string message)
      {
         if (diagnosticEvent == DiagnosticEventEnum.Debug)
            Trace.WriteLine(message, TraceCategory);
      }

      [Serializable]
      public sealed class NetworkProperties : INetworkProperties
      {
         /// <summary>
         /// Handlers are not persisted, so the field is null after deserialization.
         /// </summary>
         [NonSerialized]
         private Action _propertyChanged;
         private string[] _lastUsedPhoneNumbers = new string[0];
         private string _phoneNumber = String.Empty;

         public event Action PropertyChanged
         {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
         }

         public NetworkProperties()
         {
         }

         /// <summary>
         /// The array is stored as given, so later changes by the caller show through
         /// LastUsedPhoneNumbers.
         /// </summary>
         public NetworkProperties(string phoneNumber, string[] lastUsedPhoneNumbers)
         {
            _lastUsedPhoneNumbers = lastUsedPhoneNumbers;
            _phoneNumber = phoneNumber;
         }

         public string PhoneNumber
         {
            get
            {
               // A null set through the property or restored from storage reads back as an empty
               // string.
               if (_phoneNumber == null)
                  return String.Empty;
               return _phoneNumber;
            }
            set
            {
               _phoneNumber = value;
               SignalPropertyChanged();
            }
         }

         public string[] LastUsedPhoneNumbers
         {
            get
            {
               // Null reads back as an empty array, so callers can enumerate without checking.
               if (_lastUsedPhoneNumbers == null)
                  return new string[0];
               return _lastUsedPhoneNumbers;
            }
            set
            {
               _lastUsedPhoneNumbers = value;
               SignalPropertyChanged();
            }
         }

         public bool AreValid
         {
            // Valid only with a non-empty phone number. A null number counts as empty through the
            // getter.
            get { return PhoneNumber != String.Empty; }
         }

         private void SignalPropertyChanged()
         {
            if (_propertyChanged != null) _propertyChanged();
         }
      }
   }
}

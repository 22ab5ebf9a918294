namespace Evvovik.SivisionConnect.ReferenceClient
{
	// System
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.Serialization;
	using System.Xml;
	using System.Xml.Serialization;

	// Evvovik
	using Evvovik.SivisionConnect.Camera;
	using Evvovik.SivisionConnect.Configuration;

	/// <summary>
	/// This is a user configuration that would be saved between runs of this client application
	/// </summary>
	[Serializable]
	[DataContract]
	public class ClientConfiguration : INotifyPropertyChanged, ICloneable
	{
		/// <summary>
		/// Event for when the properties change value
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Creates a configuration with default settings for the SiroCam AF device
		/// </summary>
		public ClientConfiguration()
		{
			// A new instance starts on the SiroCam AF defaults, so Load and Clone have values even
			// when nothing is read or copied.
			_ClientConfigurationSettings = new ClientConfigurationSettings();
			_DeviceKey = new IdName
			{
				Id = Evvovik.SivisionConnect.Camera.DeviceKey.SiroCamAF.Id,
				Name = Evvovik.SivisionConnect.Camera.DeviceKey.SiroCamAF.Name
			};
			_SivisionConnectPortNumber = null;
		}

		private ClientConfigurationSettings _ClientConfigurationSettings;

		/// <summary>
		/// Gets or sets parts of ClientConfiguration related to the camera
		/// </summary>
		[DataMember]
		[Category("Client Settings")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		public ClientConfigurationSettings ClientConfigurationSettings
		{
			get
			{
				return _ClientConfigurationSettings;
			}

			set
			{
				// A notice is raised only when the value actually changes, so assigning the same
				// value again stays silent.
				if (value != _ClientConfigurationSettings)
				{
					_ClientConfigurationSettings = value;
					OnPropertyChanged("ClientConfigurationSettings");
				}
			}
		}

		/// <summary>
		/// This method supports the Properties Grid and indicates whether the 
		/// ClientConfigurationSettings property should be serialized
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeClientConfigurationSettings()
		{
			// The property grid shows the settings as modified only when one of these three flags
			// differs from Default; a null value never counts as modified.
			return ClientConfigurationSettings != null && (ClientConfigurationSettings.ActivateOnPickup != ClientConfigurationSettings.Default.ActivateOnPickup
				 || ClientConfigurationSettings.DeactivateOnPutDown != ClientConfigurationSettings.Default.DeactivateOnPutDown
				 || ClientConfigurationSettings.IsQuickshotClient != ClientConfigurationSettings.Default.IsQuickshotClient);
		}

		/// <summary>
		/// This method supports the Properties Grid and restores the ClientConfigurationSettings
		/// property to its default value
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ResetClientConfigurationSettings()
		{
			this.ClientConfigurationSettings = ClientConfigurationSettings.Default;
		}

		private IdName _DeviceKey;

        [DefaultValue(typeof(IdName), "(DF405ADC-ABAD-4864-BB56-A231CA35BF10, SiroCam AF)")]
		[DataMember]
		[Category("Camera")]
		[TypeConverter(typeof(DeviceKeyConverter))]
		public IdName DeviceKey
		{
			get { return _DeviceKey; }
			set
			{
				if (value != _DeviceKey)
				{
					_DeviceKey = value;
					OnPropertyChanged("DeviceKey");
				}
			}
		}

		private int? _SivisionConnectPortNumber;

		/// <summary>
		/// Gets or sets the TCP port number used for communication between SIVISION connect and the device
		/// </summary>
		[DefaultValue(53249)]
		[DataMember]
		[Category("Connectivity")]
		[NullableIntegerValidator(MinValue = 49152, MaxValue = 65535)]
		public int? SivisionConnectPortNumber
		{ 
			get
			{
				return _SivisionConnectPortNumber;
			}

			set
			{
				// Lifted comparisons with null are false, so null passes this check and means no
				// port is set. The range 49152 to 65535 is the dynamic port range; for example,
				// 53249 is accepted and 80 throws.
				if (value < 49152
				 || value > 65535)
				{
					throw new ArgumentOutOfRangeException("value", 
						String.Format("value must be in the range [{0}, {1}]",
							49152, 
							65535));
				}

				if (value != _SivisionConnectPortNumber)
				{
					_SivisionConnectPortNumber = value;
					OnPropertyChanged("SivisionConnectPortNumber");
				}
			}
		}

		/// <summary>
		/// Fires the PropertyChanged event if subscribers are present
		/// </summary>
		/// <param name="propertyName">Name of the property that has changed</param>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Path to application configuration file
		/// </summary>
		private static readonly string Path = System.IO.Path.Combine(GetApplicationDataPath(), "Configuration.xml");

		/// <summary>
		/// Returns the application data path under the local application data path designated by the users profile
		/// </summary>
		/// <returns>Combination of the users local application data path, and the company and product attributes of the entry assembly</returns>
		public static string GetApplicationDataPath()
		{
			// Grab info about the running assembly
			Assembly executingAssembly = Assembly.GetEntryAssembly();

			// Obtain the first company attribute and add it to the application data path
			var companyAttribute = executingAssembly == null ? null : executingAssembly.GetCustomAttributes(true).OfType<AssemblyCompanyAttribute>().FirstOrDefault();
			string companyName = companyAttribute != null && !String.IsNullOrEmpty(companyAttribute.Company) ? companyAttribute.Company : "Evvovik Dental Systems";

			// Obtain the first product attribute and add it to the application data path
			var productAttribute = executingAssembly == null ? null : executingAssembly.GetCustomAttributes(true).OfType<AssemblyProductAttribute>().FirstOrDefault();
			string productName = productAttribute != null && !string.IsNullOrEmpty(productAttribute.Product) ? productAttribute.Product : "SIVISION connect Reference Client";
			// This gives LocalApplicationData\<company>\<product>, and the file goes under it as
			// Configuration.xml.
			return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName, productName);
		}

		/// <summary>
		/// Static Load
		/// </summary>
		/// <returns>Returns the instance of object, if one wasn't found it creates a new object </returns>
		public static ClientConfiguration Load()
		{
			// Any failure below, such as a missing file or bad XML, leaves the caller with these
			// defaults.
			ClientConfiguration instance = new ClientConfiguration();

			try
			{
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ClientConfiguration));
                using (FileStream fileStream = File.OpenRead(Path))
                using (XmlReader xmlReader = XmlReader.Create(fileStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    instance = xmlSerializer.Deserialize(xmlReader) as ClientConfiguration;
                }
			}
			catch
			{
				// Do nothing
			}

			return instance;
		}

		/// <summary>
		/// Save
		/// </summary>
        public void Save()
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ClientConfiguration));
            // This does nothing if the folder already exists.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            // An existing file is overwritten. Unlike Load, errors here reach the caller.
            using (FileStream fileStream = File.Create(Path))
            {
                xmlSerializer.Serialize(fileStream, this);
            }
        }

		/// <summary>
		/// Copies *this to the instance 'other'.
		/// </summary>
		/// <param name="other">
		/// Another instance of ClientConfiguration.
		/// </param>
		public void CopyTo(ClientConfiguration other)
		{
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}

			// Copying goes through the setters, so the port check runs again and the target's
			// subscribers get change notices.
			other.SivisionConnectPortNumber = this.SivisionConnectPortNumber;

			// A new IdName is built, so the target does not hold this instance's DeviceKey object.
			other.DeviceKey = new IdName { Id = this.DeviceKey.Id, Name = this.DeviceKey.Name };
			other.ClientConfigurationSettings = this.ClientConfigurationSettings.Clone() as ClientConfigurationSettings;
		}

		/// <summary>
		/// Factory method.
		/// </summary>
		/// <returns>
		/// An instance of ClientConfiguration.
		/// </returns>
		public object Clone()
		{
			var instance = new ClientConfiguration();

			// The defaults from the constructor are replaced by this instance's values.
			this.CopyTo(instance);

			return instance;
		}
	}
}

namespace Evvovik.SivisionConnect.Configuration
{
	// System
	using System;

	/// <summary>
	/// The parts of a client configuration related to the camera
	/// </summary>
	[Serializable]
	public class ClientConfigurationSettings : ICloneable
	{
		/// <summary>
		/// Gets new settings with the default values
		/// </summary>
		public static ClientConfigurationSettings Default
		{
			get { return new ClientConfigurationSettings(); }
		}

		/// <summary>
		/// Gets or sets whether the camera is activated when it is picked up
		/// </summary>
		public bool ActivateOnPickup { get; set; }

		/// <summary>
		/// Gets or sets whether the camera is deactivated when it is put down
		/// </summary>
		public bool DeactivateOnPutDown { get; set; }

		/// <summary>
		/// Gets or sets whether this client takes quickshots
		/// </summary>
		public bool IsQuickshotClient { get; set; }

		/// <summary>
		/// Returns a copy of these settings
		/// </summary>
		public object Clone()
		{
			return this.MemberwiseClone();
		}
	}
}

namespace Evvovik.SivisionConnect.Camera
{
	// System
	using System;
	using System.ComponentModel;

	// Evvovik
	using Evvovik.SivisionConnect.Configuration;

	/// <summary>
	/// An id with its display name, as saved in a client configuration
	/// </summary>
	[Serializable]
	[TypeConverter(typeof(DeviceKeyConverter))]
	public class IdName
	{
		/// <summary>
		/// Gets or sets the id
		/// </summary>
		public Guid Id { get; set; }

		/// <summary>
		/// Gets or sets the name
		/// </summary>
		public string Name { get; set; }
	}
}

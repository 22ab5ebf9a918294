namespace Evvovik.SivisionConnect.Camera
{
	// System
	using System;

	/// <summary>
	/// Identifies a kind of camera device by its id and its name
	/// </summary>
	public sealed class DeviceKey
	{
		/// <summary>
		/// The SiroCam AF device, the default device of a client configuration
		/// </summary>
		public static readonly DeviceKey SiroCamAF = new DeviceKey(new Guid("DF405ADC-ABAD-4864-BB56-A231CA35BF10"), "SiroCam AF");

		private DeviceKey(Guid id, string name)
		{
			Id = id;
			Name = name;
		}

		/// <summary>
		/// Gets the id of the device
		/// </summary>
		public Guid Id { get; private set; }

		/// <summary>
		/// Gets the name of the device
		/// </summary>
		public string Name { get; private set; }
	}
}

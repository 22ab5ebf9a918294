namespace Evvovik.SivisionConnect.Configuration
{
	// System
	using System;

	/// <summary>
	/// Names the range a nullable integer property accepts
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class NullableIntegerValidator : Attribute
	{
		/// <summary>
		/// Gets or sets the smallest accepted value
		/// </summary>
		public int MinValue { get; set; }

		/// <summary>
		/// Gets or sets the largest accepted value
		/// </summary>
		public int MaxValue { get; set; }
	}
}

/*
 * Pairs a subsystem ID with a service code ID inside that subsystem.
 */
namespace Evvovik.DentalUnitControl.Service
{
    public struct SystemServiceCodeId
    {
        public ushort SubsystemId;
        public ushort SubsystemServiceCodeId;
    }
}

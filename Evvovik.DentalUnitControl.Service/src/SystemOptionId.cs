/*
 * Pairs a node ID with an option ID within that node, both bytes.
 */
namespace Evvovik.DentalUnitControl.Service
{
    public struct SystemOptionId
    {
        public byte NodeId;
        public byte NodeOptionId;
    }
}

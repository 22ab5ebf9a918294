/*
 * String constants naming the data tables for system configuration, its nodes, the nodes' options
 * and the service protocols.
 */
namespace Evvovik.DentalUnitControl.Service
{
    public static class DataTables
    {
        public const string SystemConfiguration = "SystemConfiguration";
        public const string SystemConfigurationNodes = "SystemConfigurationNodes";
        public const string SystemConfigurationNodesOptions = "SystemConfigurationNodesOptions";
        public const string ServiceProtocols = "ServiceProtocols";
    }
}

namespace Evvovik.DentalUnitControl.Service
{
    /// <summary>
    /// Column names used to build the service data tables; each value is the exact column key, so
    /// renaming one breaks lookups by that name.
    /// </summary>
    public static class DataTableColumns
    {
        /// <summary>
        /// DataTable system configuration:
        /// </summary>
        public const string Node = "Node"; // Node no > SubSystemServiceCode
        /// <summary>
        /// Column key is SubSystem.
        /// </summary>
        public const string SubSystem = "SubSystem"; // SubSystem name > (SubSystem) ServiceClassCode class
        public const string TimeStamp = "TimeStamp"; // TimeStamp logged
        public const string TimeStampMsec = "TimeStampMsec"; // TimeStamp msec logged
        /// <summary>
        /// The constant's name differs from its value; the column key is "Class".
        /// </summary>
        public const string ServiceCodeClass = "Class"; // ServiceClassCode.class (optional)

        /// <summary>
        /// 	available if Columns.Item.IsItemSubSystem equals true:
        /// </summary>
        public const string SubSystemInstance = "SubSystemInstance";

        /// <summary>
        /// 	available if Columns.Item.IsItemSubSystem equals false:
        /// </summary>
        public const string SubSystemServiceCode = "SubSystemServiceCode";

        /// <summary>
        /// DataTable protocol: 
        /// </summary>
        public const string DumcDentalUnit = "DentalUnit_DUMC";
        /// <summary>
        /// Protocol table columns all end in the _DUMC suffix.
        /// </summary>
        public const string DumcDentalUnitType = "DentalUnitType_DUMC";
        public const string DumcTimeStamp = "TimeStamp_DUMC";
        public const string DumcSystemServiceCode = "SystemServiceCode_DUMC";
        public const string DumcSystemServiceCodeDefine = "SystemServiceCodeDefine_DUMC";
        public const string DumcSystemServiceCodeMessage = "SystemServiceCodeMessage_DUMC";
        public const string DumcNodesCount = "NodesCount_DUMC";
        public const string DumcOptionsCount = "OptionsCount_DUMC";
        public const string DumcFirmwareVersion = "FirmwareVersion_DUMC";

        /// <summary>
        /// SUBTABLE !!!
        /// </summary>
        public const string DumcNodeHardwareVersion = "NodeHardwareVersion_DUMC";
        /// <summary>
        /// These node columns belong to the nodes subtable, not the main protocol table.
        /// </summary>
        public const string DumcNodeFirmwareVersion = "NodeFirmwareVersion_DUMC";
        public const string DumcNodeId = "NodeId_DUMC";
        public const string DumcSerialNumber = "SerialNumber_DUMC";
        public const string DumcOptionInstalled = "OptionInstalled_DUMC";
        public const string DumcProtocolType = "ProtocolType_DUMC";


	    /// <summary>
	    /// DataTable Smart Ratcheting:
	    /// </summary>
	    public const string DumcAction = "Action_DUMC";
	    /// <summary>
	    /// Additional information about the action.
	    /// </summary>
	    public const string DumcAdditionalInfo = "AdditionalInfo_DUMC";
	    public const string DumcOptionInfo = "OptionInfo_DUMC";
	}
}

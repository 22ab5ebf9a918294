using System;
using System.Configuration;
using System.Collections.Generic;
using Evvovik.Diagnostics;

namespace Evvovik.Configuration
{
    public class ApplicationConfiguration
    {
        /// <summary>
        /// Null when the config file could not be opened; GetValue then returns only registered
        /// defaults.
        /// </summary>
        private System.Configuration.Configuration m_Configuration;
        private Dictionary<string, string> m_DefaultValues;

        public ApplicationConfiguration(string configFilePath)
        {
            if (configFilePath == null || configFilePath == "")
            {
                CodeLogger.Log(this, CodeLoggerEntryType.Warning, "Config file path null/empty.");
            }

            try
            {
                // If this throws ConfigurationErrorsException, m_Configuration stays null and the
                // object still works from defaults.
                m_Configuration = ConfigurationManager.OpenExeConfiguration(configFilePath);
            }
            catch(ConfigurationErrorsException)
            {
                CodeLogger.Log(this, CodeLoggerEntryType.Warning, "Config file not found. Working with default values.");
            }
            m_DefaultValues = new Dictionary<string, string>();
        }

        public void AddDefaultValue(string key, string value)
        {
            // Dictionary.Add throws ArgumentException for a key that is already registered.
            m_DefaultValues.Add(key, value);
        }

        public string GetValue(string key)
        {
            // A default must be registered first: an unknown key throws KeyNotFoundException here,
            // even if the config file defines it.
            string v = m_DefaultValues[key];
            if (m_Configuration != null)
            {
                try
                {
                    // A file value overrides the default; a key missing from appSettings yields a
                    // null setting, whose NullReferenceException leaves the default in v.
                    v = m_Configuration.AppSettings.Settings[key].Value;
                }
                catch (NullReferenceException)
                {
                    CodeLogger.Log(this, CodeLoggerEntryType.Warning, "Key not found in config file. Working with default value.");
                }
            }
            return v;
        }

        public string GetDefaultValue(string key)
        {
            // Ignores the config file entirely.
            return m_DefaultValues[key];
        }
    }
}

/*
 * Holds the persisted settings of one Keysight instrument and converts them between editable
 * properties and the generic Data node map used for serialization. UpdateEditableData reads the
 * Type node and an optional commandOverrides node, validating each override through ReadOverrides.
 * UpdateSerializableData writes both back, validating again through KeysightCommands.Copy, and
 * omits the overrides node when no overrides remain. Overrides are kept in ordinal, case-sensitive
 * dictionaries.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using KeysightManager.Devices;
using KeysightManager.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace KeysightManager.Settings
{
    public class KeysightDeviceDescriptor : EditableHardwareDescriptorBase<VisaConnectionDescriptor>
    { 
        #region Fields

        private const string _typeNodeName = "Type";
        private const string _commandOverridesNodeName = "commandOverrides";

        /// <summary>
        /// Accepts either a JToken already held in Data or any object that JToken.FromObject can
        /// convert. The value must end up as a JSON object whose every property is a string that
        /// KeysightCommands.Validate accepts. Otherwise an ArgumentException naming the descriptor
        /// identity is thrown, and no partial dictionary is returned.
        /// </summary>
        private static Dictionary<string, string> ReadOverrides(object value, string identity)
        {
            if (value == null)
            {
                throw new ArgumentException($"Keysight '{identity}': commandOverrides must be a JSON object.");
            }

            JToken token;
            try
            {
                token = value as JToken ?? JToken.FromObject(value);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException($"Keysight '{identity}': invalid commandOverrides object.", ex);
            }

            if (token is not JObject obj)
            {
                throw new ArgumentException($"Keysight '{identity}': commandOverrides must be a JSON object.");
            }

            // Ordinal comparison makes keys case sensitive, so "Read" and "READ" would be stored
            // as separate entries.
            Dictionary<string, string> result = new(StringComparer.Ordinal);
            foreach (JProperty property in obj.Properties())
            {
                if (property.Value.Type != JTokenType.String)
                {
                    throw new ArgumentException($"Keysight '{identity}': commandOverrides.{property.Name} must be a string.");
                }

                string template = property.Value.Value<string>();
                KeysightCommands.Validate(property.Name, template, identity);
                result.Add(property.Name, template);
            }

            return result;
        }

        #endregion Fields

        public KeysightType KeysightType { get; set; }

        public Dictionary<string, string> CommandOverrides { get; set; }

        public KeysightDeviceDescriptor(VisaConnectionDescriptor connection) : base(HardwareDeviceType.Keysight)
        {
            this.Connection = connection;
            CommandOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public KeysightDeviceDescriptor(IHardwareSerializableDescriptor devDesc) : base(devDesc)
        { }

        #region Overrides

        public override void UpdateEditableData()
        {
            base.UpdateEditableData();
            this.KeysightType = GetDataValue<KeysightType>(_typeNodeName);
            // Reset first, so a descriptor whose Data lacks the node ends up with an empty
            // dictionary rather than keeping overrides from an earlier load.
            CommandOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
            if (Data.TryGetValue(_commandOverridesNodeName, out object overridesNode))
            {
                // The identity is built from Name and Id; for example, Name "DMM1" and Id 2 give
                // "DMM1 (id 2)". That identity appears in every validation message.
                CommandOverrides = ReadOverrides(overridesNode, $"{Name} (id {Id})");
            }
        }

        public override void UpdateSerializableData()
        {
            base.UpdateSerializableData();
            SetDataValue(_typeNodeName, KeysightType);

            Dictionary<string, string> validated = KeysightCommands.Copy(CommandOverrides, $"{Name} (id {Id})");
            // The old node is removed before anything is written, so clearing all overrides also
            // removes them from the saved data.
            Data.Remove(_commandOverridesNodeName);
            if (validated.Count > 0)
            {
                SetDataValue(_commandOverridesNodeName, JObject.FromObject(validated));
            }
        }

        #endregion Overrides
    }
}

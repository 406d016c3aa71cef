/*
 * XML-bound classes that XmlSerializer fills from the config file. They map the root
 * `configuration` element to its `userSettings` element, then to an
 * `Eleven_Labs.Properties.Settings` list of `setting` entries, each with `name`, `serializeAs` and
 * `value`. LoadConfigFile turns those entries into a name-to-value lookup.
 */
using System.Xml.Serialization;

/// <summary>
/// The lowercase class name is the default root element name, so it must match the file's
/// `&lt;configuration&gt;` tag.
/// </summary>
public class configuration {
    
    private configurationUserSettings userSettingsField;
    
    public configurationUserSettings userSettings {
        get {
            return this.userSettingsField;
        }
        set {
            this.userSettingsField = value;
        }
    }
}

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class configurationUserSettings {
    
    private configurationUserSettingsSetting[] eleven_LabsPropertiesSettingsField;
    
    /// <summary>
    /// The dotted element name is set here because a C# property name cannot contain dots, and each
    /// item is a `&lt;setting&gt;` element.
    /// </summary>
    [System.Xml.Serialization.XmlArrayAttribute("Eleven_Labs.Properties.Settings")]
    [System.Xml.Serialization.XmlArrayItemAttribute("setting", IsNullable=false)]
    public configurationUserSettingsSetting[] Eleven_LabsPropertiesSettings {
        get {
            return this.eleven_LabsPropertiesSettingsField;
        }
        set {
            this.eleven_LabsPropertiesSettingsField = value;
        }
    }
}

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class configurationUserSettingsSetting {
    
    private string valueField;

    private string nameField;
    
    private string serializeAsField;
    
    /// <summary>
    /// With no attribute marker, value is read from a child `&lt;value&gt;` element, while name and
    /// serializeAs come from attributes.
    /// </summary>
    public string value {
        get {
            return this.valueField;
        }
        set {
            this.valueField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string name {
        get {
            return this.nameField;
        }
        set {
            this.nameField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string serializeAs {
        get {
            return this.serializeAsField;
        }
        set {
            this.serializeAsField = value;
        }
    }
}

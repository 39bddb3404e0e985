using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

[Serializable]
[GeneratedCode("xsd", "4.0.30319.17929")]
[DesignerCategory("code")]
[DebuggerStepThrough]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class BackupSettings
{
    private BackupSetting[] backupSettingField;

    [XmlElement("BackupSetting")]
    public BackupSetting[] BackupSetting
    {
        get { return this.backupSettingField; }
        set { this.backupSettingField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.17929")]
[DesignerCategory("code")]
[DebuggerStepThrough]
[XmlType(AnonymousType = true)]
public class BackupSetting
{
    private string installerNameField;

    private BackupSettingFileInfo[] filesSelectionField;

    private BackupSettingFolderInfo[] folderSelectionField;

    public string InstallerName
    {
        get { return this.installerNameField; }
        set { this.installerNameField = value; }
    }

    [XmlArrayItem("FileInfo", IsNullable = false)]
    public BackupSettingFileInfo[] FilesSelection
    {
        get { return this.filesSelectionField; }
        set { this.filesSelectionField = value; }
    }

    [XmlArrayItem("FolderInfo", IsNullable = false)]
    public BackupSettingFolderInfo[] FolderSelection
    {
        get { return this.folderSelectionField; }
        set { this.folderSelectionField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.17929")]
[DesignerCategory("code")]
[DebuggerStepThrough]
[XmlType(AnonymousType = true)]
public class BackupSettingFileInfo
{
    private string nameOrPatternField;

    private string subFolderPathField;

    [XmlAttribute]
    public string NameOrPattern
    {
        get { return this.nameOrPatternField; }
        set { this.nameOrPatternField = value; }
    }

    [XmlAttribute]
    public string SubFolderPath
    {
        get { return this.subFolderPathField; }
        set { this.subFolderPathField = value; }
    }
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.17929")]
[DesignerCategory("code")]
[DebuggerStepThrough]
[XmlType(AnonymousType = true)]
public class BackupSettingFolderInfo
{
    private string nameField;

    private bool subFoldersField;

    [XmlAttribute]
    public string Name
    {
        get { return this.nameField; }
        set { this.nameField = value; }
    }

    [XmlAttribute]
    public bool SubFolders
    {
        get { return this.subFoldersField; }
        set { this.subFoldersField = value; }
    }
}

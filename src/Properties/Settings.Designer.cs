namespace MailFormatConverter.Properties
{
  [global::System.Runtime.CompilerServices.CompilerGenerated()]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0" )]
  internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
  {
    private static Settings defaultInstance = ( (Settings)( global::System.Configuration.ApplicationSettingsBase.Synchronized( new Settings() ) ) );

    public Settings()
    {
    }
    private void SettingChangingEventHandler( object sender, global::System.Configuration.SettingChangingEventArgs e )
    {
    }

    private void SettingsSavingEventHandler( object sender, global::System.ComponentModel.CancelEventArgs e )
    {
    }

    public static Settings Default
    {
      get {
        return defaultInstance;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute( "600" )]
    public double mainWindowHeight
    {
      get {
        return ( (double)( this["mainWindowHeight"] ) );
      }
      set {
        this["mainWindowHeight"] = ( value );
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute( "800" )]
    public double mainWindowWidth
    {
      get {
        return ( (double)( this["mainWindowWidth"] ) );
      }
      set {
        this["mainWindowWidth"] = ( value );
      }
    }
  }
}

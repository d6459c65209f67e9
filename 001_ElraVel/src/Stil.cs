/*
 * Supplies the application's whole dark, neon-accented WPF look as a single XAML resource
 * dictionary held in a string constant and built at run time. The dictionary declares shared
 * colours and brushes first, then styles that reference them through StaticResource. Styles
 * without an x:Key apply to every TextBlock, Button, TextBox, PasswordBox, CheckBox, ScrollBar and
 * ToolTip in any scope that includes the dictionary. The keyed styles Primaer, Fenster, Chip and
 * Reiter apply only where a control asks for them by key. Laden turns the string into a live
 * ResourceDictionary.
 */
using System.Windows;
using System.Windows.Markup;

namespace ElraVel
{
    /// <summary>
    /// The XAML relies on declaration order, because a StaticResource lookup only finds entries
    /// defined earlier in the same dictionary. The brushes Text, TextLeise, Feld, FeldRand and
    /// NeonVerlauf therefore come before every style that uses them, and the implicit Button style
    /// comes before Primaer, which extends it through BasedOn with the key {x:Type Button}. The
    /// templates for TextBox and PasswordBox name their ScrollViewer PART_ContentHost, and the
    /// ScrollBar template names its Track PART_Track. Those are the part names the controls look
    /// for, so renaming them breaks text entry or scrolling.
    /// </summary>
    public static class Stil
    {
        // Die komplette Optik: Farben, Texte, Schaltflaechen, Schreibfelder, Reiter,
        // Schalter und schmale Bildlaufleisten.
        const string Xaml = "\r\n" +
        "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\r\n" +
        "  <Color x:Key='NeonA'>#7C5CFF</Color>\r\n" +
        "  <Color x:Key='NeonB'>#00E5FF</Color>\r\n" +
        "  <SolidColorBrush x:Key='Text' Color='#F2F4FF'/>\r\n" +
        "  <SolidColorBrush x:Key='TextLeise' Color='#9AA0BD'/>\r\n" +
        "  <SolidColorBrush x:Key='Feld' Color='#14FFFFFF'/>\r\n" +
        "  <SolidColorBrush x:Key='FeldRand' Color='#26FFFFFF'/>\r\n" +
        "  <LinearGradientBrush x:Key='NeonVerlauf' StartPoint='0,0' EndPoint='1,1'>\r\n" +
        "    <GradientStop Color='#7C5CFF' Offset='0'/><GradientStop Color='#00C2FF' Offset='1'/>\r\n" +
        "  </LinearGradientBrush>\r\n" +
        "\r\n" +
        "  <Style TargetType='TextBlock'>\r\n" +
        "    <Setter Property='Foreground' Value='{StaticResource Text}'/>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <Style TargetType='Button'>\r\n" +
        "    <Setter Property='Foreground' Value='{StaticResource Text}'/>\r\n" +
        "    <Setter Property='FontSize' Value='13'/>\r\n" +
        "    <Setter Property='Padding' Value='14,7'/>\r\n" +
        "    <Setter Property='Cursor' Value='Hand'/>\r\n" +
        "    <Setter Property='Background' Value='#1CFFFFFF'/>\r\n" +
        "    <Setter Property='BorderBrush' Value='#30FFFFFF'/>\r\n" +
        "    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>\r\n" +
        "    <Setter Property='Template'>\r\n" +
        "      <Setter.Value>\r\n" +
        "        <ControlTemplate TargetType='Button'>\r\n" +
        "          <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='9' Padding='{TemplateBinding Padding}'>\r\n" +
        "            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>\r\n" +
        "          </Border>\r\n" +
        "          <ControlTemplate.Triggers>\r\n" +
        "            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#9900E5FF'/></Trigger>\r\n" +
        "            <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.75'/></Trigger>\r\n" +
        "            <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#CC00E5FF'/></Trigger>\r\n" +
        "            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.4'/></Trigger>\r\n" +
        "          </ControlTemplate.Triggers>\r\n" +
        "        </ControlTemplate>\r\n" +
        "      </Setter.Value>\r\n" +
        "    </Setter>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <Style x:Key='Primaer' TargetType='Button' BasedOn='{StaticResource {x:Type Button}}'>\r\n" +
        "    <Setter Property='Background' Value='{StaticResource NeonVerlauf}'/>\r\n" +
        "    <Setter Property='BorderBrush' Value='#55FFFFFF'/>\r\n" +
        "    <Setter Property='FontWeight' Value='SemiBold'/>\r\n" +
        "    <Setter Property='Foreground' Value='White'/>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <Style x:Key='Fenster' TargetType='Button'>\r\n" +
        "    <Setter Property='Foreground' Value='{StaticResource TextLeise}'/>\r\n" +
        "    <Setter Property='Cursor' Value='Hand'/>\r\n" +
        "    <Setter Property='Width' Value='34'/><Setter Property='Height' Value='30'/>\r\n" +
        "    <Setter Property='FontFamily' Value='Segoe MDL2 Assets'/><Setter Property='FontSize' Value='11'/>\r\n" +
        "    <Setter Property='Template'>\r\n" +
        "      <Setter.Value>\r\n" +
        "        <ControlTemplate TargetType='Button'>\r\n" +
        "          <Border x:Name='b' Background='Transparent' CornerRadius='8'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>\r\n" +
        "          <ControlTemplate.Triggers>\r\n" +
        "            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#22FFFFFF'/><Setter Property='Foreground' Value='White'/></Trigger>\r\n" +
        "          </ControlTemplate.Triggers>\r\n" +
        "        </ControlTemplate>\r\n" +
        "      </Setter.Value>\r\n" +
        "    </Setter>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <Style TargetType='TextBox'>\r\n" +
        "    <Setter Property='Foreground' Value='{StaticResource Text}'/>\r\n" +
        "    <Setter Property='CaretBrush' Value='#00E5FF'/>\r\n" +
        "    <Setter Property='SelectionBrush' Value='#7C5CFF'/>\r\n" +
        "    <Setter Property='FontSize' Value='13'/>\r\n" +
        "    <Setter Property='Padding' Value='9,6'/>\r\n" +
        "    <Setter Property='Background' Value='{StaticResource Feld}'/>\r\n" +
        "    <Setter Property='BorderBrush' Value='{StaticResource FeldRand}'/>\r\n" +
        "    <Setter Property='Template'>\r\n" +
        "      <Setter.Value>\r\n" +
        "        <ControlTemplate TargetType='TextBox'>\r\n" +
        "          <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='9'>\r\n" +
        "            <ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}' VerticalAlignment='Center'/>\r\n" +
        "          </Border>\r\n" +
        "          <ControlTemplate.Triggers>\r\n" +
        "            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#50FFFFFF'/></Trigger>\r\n" +
        "            <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#00E5FF'/></Trigger>\r\n" +
        "            <Trigger Property='IsReadOnly' Value='True'><Setter TargetName='b' Property='Background' Value='#0AFFFFFF'/></Trigger>\r\n" +
        "          </ControlTemplate.Triggers>\r\n" +
        "        </ControlTemplate>\r\n" +
        "      </Setter.Value>\r\n" +
        "    </Setter>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <Style TargetType='PasswordBox'>\r\n" +
        "    <Setter Property='Foreground' Value='{StaticResource Text}'/>\r\n" +
        "    <Setter Property='CaretBrush' Value='#00E5FF'/>\r\n" +
        "    <Setter Property='FontSize' Value='13'/>\r\n" +
        "    <Setter Property='Padding' Value='9,6'/>\r\n" +
        "    <Setter Property='Template'>\r\n" +
        "      <Setter.Value>\r\n" +
        "        <ControlTemplate TargetType='PasswordBox'>\r\n" +
        "          <Border x:Name='b' Background='{StaticResource Feld}' BorderBrush='{StaticResource FeldRand}' BorderThickness='1' CornerRadius='9'>\r\n" +
        "            <ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}' VerticalAlignment='Center'/>\r\n" +
        "          </Border>\r\n" +
        "          <ControlTemplate.Triggers>\r\n" +
        "            <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#00E5FF'/></Trigger>\r\n" +
        "          </ControlTemplate.Triggers>\r\n" +
        "        </ControlTemplate>\r\n" +
        "      </Setter.Value>\r\n" +
        "    </Setter>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <!-- Schalter (CheckBox) -->\r\n" +
        "  <Style TargetType='CheckBox'>\r\n" +
        "    <Setter Property='Foreground' Value='{StaticResource Text}'/>\r\n" +
        "    <Setter Property='FontSize' Value='13'/>\r\n" +
        "    <Setter Property='Cursor' Value='Hand'/>\r\n" +
        "    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>\r\n" +
        "    <Setter Property='Template'>\r\n" +
        "      <Setter.Value>\r\n" +
        "        <ControlTemplate TargetType='CheckBox'>\r\n" +
        "          <StackPanel Orientation='Horizontal' Background='Transparent'>\r\n" +
        "            <Border x:Name='bahn' Width='40' Height='22' CornerRadius='11' Background='#24FFFFFF' BorderBrush='#30FFFFFF' BorderThickness='1'>\r\n" +
        "              <Ellipse x:Name='knopf' Width='16' Height='16' Fill='#C8CCE0' HorizontalAlignment='Left' Margin='3,0,0,0'/>\r\n" +
        "            </Border>\r\n" +
        "            <ContentPresenter Margin='10,0,0,0' VerticalAlignment='Center'/>\r\n" +
        "          </StackPanel>\r\n" +
        "          <ControlTemplate.Triggers>\r\n" +
        "            <Trigger Property='IsChecked' Value='True'>\r\n" +
        "              <Setter TargetName='bahn' Property='Background' Value='{StaticResource NeonVerlauf}'/>\r\n" +
        "              <Setter TargetName='knopf' Property='HorizontalAlignment' Value='Right'/>\r\n" +
        "              <Setter TargetName='knopf' Property='Margin' Value='0,0,3,0'/>\r\n" +
        "              <Setter TargetName='knopf' Property='Fill' Value='White'/>\r\n" +
        "            </Trigger>\r\n" +
        "            <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='bahn' Property='BorderBrush' Value='#00E5FF'/></Trigger>\r\n" +
        "          </ControlTemplate.Triggers>\r\n" +
        "        </ControlTemplate>\r\n" +
        "      </Setter.Value>\r\n" +
        "    </Setter>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <!-- Auswahl-Chips (RadioButton) -->\r\n" +
        "  <Style x:Key='Chip' TargetType='RadioButton'>\r\n" +
        "    <Setter Property='Foreground' Value='{StaticResource Text}'/>\r\n" +
        "    <Setter Property='FontSize' Value='12.5'/>\r\n" +
        "    <Setter Property='Cursor' Value='Hand'/>\r\n" +
        "    <Setter Property='Margin' Value='0,0,6,6'/>\r\n" +
        "    <Setter Property='Padding' Value='12,6'/>\r\n" +
        "    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>\r\n" +
        "    <Setter Property='Template'>\r\n" +
        "      <Setter.Value>\r\n" +
        "        <ControlTemplate TargetType='RadioButton'>\r\n" +
        "          <Border x:Name='b' Background='#14FFFFFF' BorderBrush='#26FFFFFF' BorderThickness='1' CornerRadius='15' Padding='{TemplateBinding Padding}'>\r\n" +
        "            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>\r\n" +
        "          </Border>\r\n" +
        "          <ControlTemplate.Triggers>\r\n" +
        "            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#7700E5FF'/></Trigger>\r\n" +
        "            <Trigger Property='IsChecked' Value='True'>\r\n" +
        "              <Setter TargetName='b' Property='Background' Value='{StaticResource NeonVerlauf}'/>\r\n" +
        "              <Setter TargetName='b' Property='BorderBrush' Value='#66FFFFFF'/>\r\n" +
        "            </Trigger>\r\n" +
        "            <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#00E5FF'/></Trigger>\r\n" +
        "          </ControlTemplate.Triggers>\r\n" +
        "        </ControlTemplate>\r\n" +
        "      </Setter.Value>\r\n" +
        "    </Setter>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <!-- Reiter in der Seitenleiste -->\r\n" +
        "  <Style x:Key='Reiter' TargetType='RadioButton'>\r\n" +
        "    <Setter Property='Foreground' Value='{StaticResource TextLeise}'/>\r\n" +
        "    <Setter Property='FontSize' Value='14'/>\r\n" +
        "    <Setter Property='Cursor' Value='Hand'/>\r\n" +
        "    <Setter Property='Margin' Value='0,0,0,3'/>\r\n" +
        "    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>\r\n" +
        "    <Setter Property='Template'>\r\n" +
        "      <Setter.Value>\r\n" +
        "        <ControlTemplate TargetType='RadioButton'>\r\n" +
        "          <Grid>\r\n" +
        "            <Border x:Name='b' Background='Transparent' CornerRadius='11' Padding='14,9'>\r\n" +
        "              <ContentPresenter VerticalAlignment='Center'/>\r\n" +
        "            </Border>\r\n" +
        "            <Border x:Name='strich' Width='3' CornerRadius='2' HorizontalAlignment='Left' Margin='0,10' Background='{StaticResource NeonVerlauf}' Visibility='Hidden'/>\r\n" +
        "          </Grid>\r\n" +
        "          <ControlTemplate.Triggers>\r\n" +
        "            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#10FFFFFF'/><Setter Property='Foreground' Value='White'/></Trigger>\r\n" +
        "            <Trigger Property='IsChecked' Value='True'>\r\n" +
        "              <Setter TargetName='b' Property='Background' Value='#1F7C5CFF'/>\r\n" +
        "              <Setter TargetName='strich' Property='Visibility' Value='Visible'/>\r\n" +
        "              <Setter Property='Foreground' Value='White'/>\r\n" +
        "            </Trigger>\r\n" +
        "            <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='Background' Value='#1800E5FF'/></Trigger>\r\n" +
        "          </ControlTemplate.Triggers>\r\n" +
        "        </ControlTemplate>\r\n" +
        "      </Setter.Value>\r\n" +
        "    </Setter>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <!-- schmale Bildlaufleiste -->\r\n" +
        "  <Style TargetType='ScrollBar'>\r\n" +
        "    <Setter Property='Width' Value='8'/>\r\n" +
        "    <Setter Property='MinWidth' Value='8'/>\r\n" +
        "    <Setter Property='Template'>\r\n" +
        "      <Setter.Value>\r\n" +
        "        <ControlTemplate TargetType='ScrollBar'>\r\n" +
        "          <Track x:Name='PART_Track' IsDirectionReversed='True'>\r\n" +
        "            <Track.Thumb>\r\n" +
        "              <Thumb>\r\n" +
        "                <Thumb.Template>\r\n" +
        "                  <ControlTemplate TargetType='Thumb'><Border CornerRadius='4' Background='#40FFFFFF' Margin='1,0'/></ControlTemplate>\r\n" +
        "                </Thumb.Template>\r\n" +
        "              </Thumb>\r\n" +
        "            </Track.Thumb>\r\n" +
        "          </Track>\r\n" +
        "        </ControlTemplate>\r\n" +
        "      </Setter.Value>\r\n" +
        "    </Setter>\r\n" +
        "  </Style>\r\n" +
        "\r\n" +
        "  <Style TargetType='ToolTip'>\r\n" +
        "    <Setter Property='Foreground' Value='White'/>\r\n" +
        "    <Setter Property='Background' Value='#EE1A1D2C'/>\r\n" +
        "    <Setter Property='BorderBrush' Value='#40FFFFFF'/>\r\n" +
        "  </Style>\r\n" +
        "</ResourceDictionary>";

        /// <summary>
        /// Colours with eight hex digits carry alpha first, so #14FFFFFF is white at 0x14 = 20 of
        /// 255, about 8% opacity. In the CheckBox switch, the 40-wide track minus its 1-pixel
        /// border on each side leaves 38 pixels. The 16-pixel knob sits at 3 to 19 with margin
        /// 3,0,0,0 when unchecked, and moves to 19 to 35 when a checked IsChecked swaps its
        /// alignment to Right with margin 0,0,3,0. A null IsChecked matches no trigger, so it looks
        /// unchecked.
        /// </summary>
        public static ResourceDictionary Laden()
        {
            // XamlReader.Parse builds the object tree from the string and returns it as object,
            // which is cast to the ResourceDictionary root element. It needs the two xmlns
            // declarations on the root to resolve WPF element names and x:Key, x:Type and x:Null.
            // Malformed XAML or a StaticResource key that is not yet defined makes Parse throw
            // instead of returning. Each call parses the string again and returns a new
            // dictionary, so its brushes and styles are separate objects from those of any earlier
            // call.
            return (ResourceDictionary)XamlReader.Parse(Xaml);
        }
    }
}

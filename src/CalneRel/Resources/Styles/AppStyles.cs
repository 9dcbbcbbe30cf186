/*
 * Builds, in its constructor, one resource dictionary of named styles for Label, Border, Frame,
 * Button, Entry, Picker and Editor controls, each selected by its string key. Nearly every color
 * and font family is a DynamicResource reference resolved at runtime from whatever dictionary in
 * scope defines keys such as OnSurface or FontBody, so swapping those keys restyles the controls
 * without rebuilding these styles. The Icon style is the only one that sets a literal font family,
 * "MaterialSymbols", which has to match a registered font alias. One Button style is added without
 * a key, making it implicit: it reaches only Buttons that set no Style of their own, because an
 * explicit Style replaces the implicit one. The keyed button styles here carry no visual states of
 * their own.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace CalneRel.Resources.Styles;

/// <summary>
/// MD3 Material Expressive typography + button + entry styles.
/// </summary>
public class AppStyles : ResourceDictionary
{
    /// <summary>
    /// All styles are created once per dictionary instance and shared by every control that
    /// references them by key. Keys must be unique within this dictionary. Keyed lookups inside
    /// this constructor only see entries already added above them, so the order of the Add calls
    /// matters. Each setter's literal matches its property's type: double for font sizes and
    /// heights, int for Button.CornerRadius, and float for Frame.CornerRadius.
    /// </summary>
    public AppStyles()
    {
        // --- DISPLAY ---
        Add("DisplayLg", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontDisplay") }, new Setter { Property = Label.FontSizeProperty, Value = 32.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") } } });

        // --- HEADLINE ---
        Add("HeadlineMd", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontHeadline") }, new Setter { Property = Label.FontSizeProperty, Value = 20.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") } } });

        // Has the same three setters as SubHeaderLabel: FontHeadline, 16 and OnSurface. Changing
        // one does not change the other, because they are separate Style objects.
        Add("TitleMd", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontHeadline") }, new Setter { Property = Label.FontSizeProperty, Value = 16.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") } } });

        // --- BODY ---
        Add("BodyBase", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontBody") }, new Setter { Property = Label.FontSizeProperty, Value = 14.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") } } });

        // A one-point-smaller variant of BodyBase, at 13 instead of 14, with the same font and
        // color keys.
        Add("BodyCompact", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontBody") }, new Setter { Property = Label.FontSizeProperty, Value = 13.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") } } });

        // --- AUDIT / TECH ---
        Add("AuditCode", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontMono") }, new Setter { Property = Label.FontSizeProperty, Value = 12.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurfaceVariant") } } });

        // --- LABEL ---
        Add("LabelCaps", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontLabel") }, new Setter { Property = Label.FontSizeProperty, Value = 11.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurfaceVariant") }, new Setter { Property = Label.CharacterSpacingProperty, Value = 0.6 } } });

        // MD3 Touch-Optimized Additions
        Add("HeadlineLg", new Style(typeof(Label)) {
            Setters ={new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontDisplay") },
                new Setter { Property = Label.FontSizeProperty, Value = 24.0 },
                new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") }
            }});

        // Has the same setters as BodyBase: FontBody, 14 and OnSurface. Either key gives identical
        // text, but they are independent styles.
        Add("BodyMd", new Style(typeof(Label))
        {Setters =
            {
                new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontBody") },new Setter { Property = Label.FontSizeProperty, Value = 14.0 },
                new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") }
            }
        });

        // Uses a fractional size, 12.5, and the muted OnSurfaceVariant color. It therefore sits
        // between BodyCompact at 13 and AuditCode or ErrorLabel at 12.
        Add("BodySm", new Style(typeof(Label))
        {Setters =
            {
                new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontBody") },
                new Setter { Property = Label.FontSizeProperty, Value = 12.5 },
                new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurfaceVariant") }
            }
        });

        // Its setters are identical to LabelCaps, including the 0.6 character spacing. Both styles
        // must be kept in step by hand if they are meant to look alike.
        Add("LabelSm", new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontLabel") },
                new Setter { Property = Label.FontSizeProperty, Value = 11.0 },
                new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurfaceVariant") },
                new Setter { Property = Label.CharacterSpacingProperty, Value = 0.6 }
            }
        });

        // This is the only heading style that also sets layout, centering the label horizontally
        // through View.HorizontalOptions. Its size of 22 falls between HeadlineMd at 20 and
        // HeadlineLg at 24.
        Add("HeaderLabel", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontDisplay") }, new Setter { Property = Label.FontSizeProperty, Value = 22.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") }, new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center } } });

        // Medium heading using the headline font at 16. It gives the same result as TitleMd.
        Add("SubHeaderLabel", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontHeadline") }, new Setter { Property = Label.FontSizeProperty, Value = 16.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") } } });

        // Same font and size as BodyBase, but with OnSurfaceVariant text instead of OnSurface, for
        // lower-emphasis body copy.
        Add("BodyLabel", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontBody") }, new Setter { Property = Label.FontSizeProperty, Value = 14.0 }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurfaceVariant") } } });

        // --- ICON (Material Symbols) ---
        Add("Icon", new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontFamilyProperty, Value = "MaterialSymbols" }, new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("OnSurface") }, new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center }, new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center } } });

        // --- SURFACES / CARDS ---
        Add("Card", new Style(typeof(Border)) { Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("SurfaceContainerLow") }, new Setter { Property = Border.StrokeProperty, Value = new DynamicResource("OutlineVariant") }, new Setter { Property = Border.StrokeThicknessProperty, Value = 1.0 }, new Setter { Property = Border.PaddingProperty, Value = new Thickness(20) }, new Setter { Property = Border.StrokeShapeProperty, Value = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) } } } });

        // Frame counterpart of the Border-based Card. It shares Card's fill and outline keys and
        // its corner radius of 8, but uses padding 16 instead of 20 and disables the shadow. It
        // also adds a margin of Thickness(0, 4), which is 0 left and right and 4 top and bottom,
        // so stacked cards get 8 units between them.
        Add("CardFrame", new Style(typeof(Frame)) { Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("SurfaceContainerLow") }, new Setter { Property = Frame.BorderColorProperty, Value = new DynamicResource("OutlineVariant") }, new Setter { Property = Frame.CornerRadiusProperty, Value = 8.0f }, new Setter { Property = Frame.HasShadowProperty, Value = false }, new Setter { Property = TemplatedView.PaddingProperty, Value = new Thickness(16) }, new Setter { Property = View.MarginProperty, Value = new Thickness(0, 4) } } });

        // --- BUTTONS ---
        // Primary: Filled
        Add("PrimaryButton", new Style(typeof(Button)) { Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("Primary") }, new Setter { Property = Button.TextColorProperty, Value = new DynamicResource("OnPrimary") }, new Setter { Property = Button.FontFamilyProperty, Value = new DynamicResource("FontLabel") }, new Setter { Property = Button.FontSizeProperty, Value = 14.0 }, new Setter { Property = Button.CornerRadiusProperty, Value = 6 }, new Setter { Property = Button.PaddingProperty, Value = new Thickness(16, 10) }, new Setter { Property = VisualElement.HeightRequestProperty, Value = 44.0 } } });

        // Secondary: Filled Tonal
        Add("SecondaryButton", new Style(typeof(Button)) { Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("SurfaceVariant") }, new Setter { Property = Button.TextColorProperty, Value = new DynamicResource("OnSurface") }, new Setter { Property = Button.BorderColorProperty, Value = new DynamicResource("OutlineVariant") }, new Setter { Property = Button.BorderWidthProperty, Value = 1.0 }, new Setter { Property = Button.FontFamilyProperty, Value = new DynamicResource("FontBodyMedium") }, new Setter { Property = Button.FontSizeProperty, Value = 14.0 }, new Setter { Property = Button.CornerRadiusProperty, Value = 6 }, new Setter { Property = Button.PaddingProperty, Value = new Thickness(16, 10) }, new Setter { Property = VisualElement.HeightRequestProperty, Value = 44.0 } } });

        // Outline Button
        Add("OutlineButton", new Style(typeof(Button))
        {
            Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent },
                    new Setter { Property = Button.TextColorProperty, Value = new DynamicResource("Primary") },
                    new Setter { Property = Button.FontFamilyProperty, Value = new DynamicResource("FontBodyMedium") },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 6 },
                    new Setter { Property = Button.PaddingProperty, Value = new Thickness(16, 10) },
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 44.0 },
                    new Setter { Property = Button.BorderColorProperty, Value = new DynamicResource("Primary") },
                    new Setter { Property = Button.BorderWidthProperty, Value = 1.0 }
                }
        });

        // Danger Button
        Add("DangerButton", new Style(typeof(Button))
        {
            Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("Error") },
                    new Setter { Property = Button.TextColorProperty, Value = new DynamicResource("OnError") },
                    new Setter { Property = Button.FontFamilyProperty, Value = new DynamicResource("FontBodyMedium") },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 6 },
                    new Setter { Property = Button.PaddingProperty, Value = new Thickness(16, 10) },
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 44.0 }
                }
        });

        // --- PRESSED STATES (VisualStateManager) ---
        // Pointer-over feedback on all buttons
        Add(new Style(typeof(Button))
        {
            Setters = { new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = new VisualStateGroupList { new VisualStateGroup { Name = "CommonStates", States = { new VisualState { Name = "Normal", Setters = { new Setter { Property = VisualElement.OpacityProperty, Value = 1.0 } } }, new VisualState { Name = "PointerOver", Setters = { new Setter { Property = VisualElement.OpacityProperty, Value = 0.85 } } } } } } } }
        });

        // --- INPUTS ---
        Add("StandardEntry", new Style(typeof(Entry)) { Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("SurfaceContainer") }, new Setter { Property = Entry.TextColorProperty, Value = new DynamicResource("OnSurface") }, new Setter { Property = Entry.PlaceholderColorProperty, Value = new DynamicResource("OnSurfaceVariant") }, new Setter { Property = Entry.FontFamilyProperty, Value = new DynamicResource("FontBody") }, new Setter { Property = Entry.FontSizeProperty, Value = 14.0 }, new Setter { Property = VisualElement.HeightRequestProperty, Value = 44.0 } } });

        // Unlike StandardEntry and the buttons, which request a height of 44, this picker requests
        // 50. It sets no placeholder color.
        Add("StandardPicker", new Style(typeof(Picker)) { Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("SurfaceContainer") }, new Setter { Property = Picker.TextColorProperty, Value = new DynamicResource("OnSurface") }, new Setter { Property = Picker.FontFamilyProperty, Value = new DynamicResource("FontBody") }, new Setter { Property = Picker.FontSizeProperty, Value = 14.0 }, new Setter { Property = VisualElement.HeightRequestProperty, Value = 50.0 } } });

        // Sets no HeightRequest, so an editor using it sizes from its content and layout rather
        // than a fixed height. FieldEditor inherits these setters through BasedOn, so this entry
        // must be added before FieldEditor.
        Add("StandardEditor", new Style(typeof(Editor)) { Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("SurfaceContainer") }, new Setter { Property = Editor.TextColorProperty, Value = new DynamicResource("OnSurface") }, new Setter { Property = Editor.PlaceholderColorProperty, Value = new DynamicResource("OnSurfaceVariant") }, new Setter { Property = Editor.FontFamilyProperty, Value = new DynamicResource("FontBody") }, new Setter { Property = Editor.FontSizeProperty, Value = 14.0 } } });

        // Border that supplies the visible field chrome: SurfaceContainer fill, OutlineVariant
        // stroke of thickness 1, and a corner radius of 10. Its zero padding lets the inner
        // control reach the border edge. An Entry or Editor styled with FieldEntry or FieldEditor
        // has a transparent background, so placed inside this shell it shows the shell's fill and
        // rounded outline instead of its own rectangle.
        Add("FieldShell", new Style(typeof(Border))
        {
            Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("SurfaceContainer") },
                    new Setter { Property = Border.StrokeProperty, Value = new DynamicResource("OutlineVariant") },
                    new Setter { Property = Border.StrokeThicknessProperty, Value = 1.0 },
                    new Setter { Property = Border.PaddingProperty, Value = new Thickness(0) },
                    new Setter { Property = Border.StrokeShapeProperty, Value = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) } }
                }
        });

        // BasedOn pulls in every StandardEntry setter: text and placeholder colors, font, size 14
        // and height 44. Only the background is then overridden with Transparent. The indexer
        // reads StandardEntry from this same dictionary at construction time, so this Add must
        // stay after the one for StandardEntry; moving it above would make the lookup fail. The
        // cast assumes that key holds a Style.
        Add("FieldEntry", new Style(typeof(Entry))
        {
            BasedOn = (Style)this["StandardEntry"],
            Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent }
                }
        });

        // Mirrors FieldEntry for Editor. It inherits StandardEditor's setters, including the
        // absence of a height, and clears only the background. It likewise depends on
        // StandardEditor having been added earlier in this constructor.
        Add("FieldEditor", new Style(typeof(Editor))
        {
            BasedOn = (Style)this["StandardEditor"],
            Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent }
                }
        });

        // Field validation/status micro-labels
        Add("ErrorLabel", new Style(typeof(Label))
        {
            Setters =
                {
                    new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontBody") },
                    new Setter { Property = Label.FontSizeProperty, Value = 12.0 },
                    new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("Error") }
                }
        });

        // Same font and size 12 as ErrorLabel, but colored with the Tertiary key instead of Error.
        // The two status labels therefore differ only in color.
        Add("SuccessLabel", new Style(typeof(Label))
        {
            Setters =
                {
                    new Setter { Property = Label.FontFamilyProperty, Value = new DynamicResource("FontBody") },
                    new Setter { Property = Label.FontSizeProperty, Value = 12.0 },
                    new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("Tertiary") }
                }
        });

        // Sets only padding, which is 8 left and right and 3 top and bottom, plus stroke thickness
        // 1 and a corner radius of 10. It sets no Stroke or BackgroundColor, so each Border using
        // it must supply its own colors, and the outline has no visible color until a Stroke is
        // set.
        Add("Pill", new Style(typeof(Border))
        {
            Setters =
                {
                    new Setter { Property = Border.PaddingProperty, Value = new Thickness(8, 3) },
                    new Setter { Property = Border.StrokeThicknessProperty, Value = 1.0 },
                    new Setter { Property = Border.StrokeShapeProperty, Value = new Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) } }
                }
        });
    }
}

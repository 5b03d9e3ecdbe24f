using System;
using System.Reflection;
using System.Windows;
using Bratedex.LabelStudio.Licensing;

namespace Bratedex.LabelStudio;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        var v = Assembly.GetExecutingAssembly().GetName().Version;
        // If the assembly has no version, each part prints as empty, giving "Version ..".
        VersionText.Text = $"Version {v?.Major}.{v?.Minor}.{v?.Build}";
        EditionText.Text = StudioLicense.Current.Status.AllPrinterFeatures
            ? "Standard Edition — full Velretia printer range"
            : "ColorWorks Edition — Epson ColorWorks range";

        // Licence line: customer, and the expiry date when the licence has one.
        var lic = StudioLicense.Current.Status;
        // The licence line appears only for a Licensed state with a named customer; otherwise the
        // text block keeps its markup visibility.
        if (lic.State == LicenseState.Licensed && !string.IsNullOrWhiteSpace(lic.Customer))
        {
            LicensedToText.Text = lic.Expires is { } d
                ? $"Licensed to {lic.Customer} · expires {d:d MMMM yyyy}"
                : $"Licensed to {lic.Customer}";
            LicensedToText.Visibility = Visibility.Visible;
        }

        CopyrightText.Text = $"© {DateTime.Now.Year} Velretia (Pty) Ltd. All rights reserved. " + CopyrightText.Text;
    }
}

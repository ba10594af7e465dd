using System.Diagnostics;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ValvoDex.ViewModels;

namespace ValvoDex.Views;

public partial class InspectionDetailWindow : Window
{
    private readonly InspectionDetailViewModel _vm;

    public InspectionDetailWindow(int inspectionId)
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<InspectionDetailViewModel>();
        _vm.Load(inspectionId);
        DataContext = _vm;
    }

    private void SavePhysical_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, _vm.SavePhysical(), "Physical condition");

    private void AddPhotos_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Add photos", Multiselect = true, Filter = "Images (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png" };
        if (dlg.ShowDialog(this) == true) _vm.AddPhotos(dlg.FileNames);
    }

    private async void PullPhotos_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, await _vm.PullCameraPhotosAsync(), "Camera photos");

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        try { MessageBox.Show(this, "Certificate saved:\n" + _vm.Generate(), "Certificate"); }
        catch (Exception ex) { MessageBox.Show(this, "Certificate failed: " + ex.Message, "Certificate", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(_vm.CurrentPdfPath!) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, "Couldn't open the PDF: " + ex.Message, "Certificate"); }
    }
}

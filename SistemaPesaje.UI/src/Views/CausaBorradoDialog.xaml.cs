/*
 * A modal picker for a deletion cause. The constructor copies the given causes into a bindable
 * collection, preselects the first one and binds the window to itself. The caller reads
 * CausaSeleccionada after the dialog returns true.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.UI.Views;

public partial class CausaBorradoDialog : Window
{
    public ObservableCollection<CausaBorradoDto> Causas { get; } = new();

    public CausaBorradoDto? CausaSeleccionada { get; set; }

    public CausaBorradoDialog(IEnumerable<CausaBorradoDto> causas)
    {
        InitializeComponent();
        foreach (var causa in causas)
            Causas.Add(causa);

        // With an empty list the selection stays null, so Aceptar only warns and the dialog can be
        // closed only through Cancelar.
        if (Causas.Count > 0)
            CausaSeleccionada = Causas[0];

        DataContext = this;
    }

    private void Aceptar_Click(object sender, RoutedEventArgs e)
    {
        if (CausaSeleccionada is null)
        {
            MessageBox.Show("Selecciona una causa.", "Causa", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

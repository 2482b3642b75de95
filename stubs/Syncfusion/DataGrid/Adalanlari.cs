// Stand-in for Syncfusion's namespaces that the program names only in `using` lines (paid, not
// served): IkIndirimTanimForms and StokSatisRaporForm import Syncfusion.WinForms.DataGrid.Enums,
// RestoranGrupSatisRaporForm imports Syncfusion.WinForms.DataGrid.Events, and YeniStokForm imports
// Syncfusion.Windows.Forms; none of them calls anything there. Each namespace holds one internal,
// empty marker so that those lines resolve, and nothing public that could clash with
// System.Windows.Forms names in those files.
namespace Syncfusion.WinForms.DataGrid.Enums
{
    internal static class AdAlani { }
}

namespace Syncfusion.WinForms.DataGrid.Events
{
    internal static class AdAlani { }
}

namespace Syncfusion.Windows.Forms
{
    internal static class AdAlani { }
}

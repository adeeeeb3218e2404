using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;

namespace BrireTo.SelmeVex.G4.Views {
	/// <summary>
	/// Interaction logic for ImportView.xaml
	/// </summary>
	public partial class ImportView {
		/// <summary>
		/// This view shows the progress of the import and has no logic of its own.
		/// </summary>
		public ImportView() {
			InitializeComponent();
		}
	}
}

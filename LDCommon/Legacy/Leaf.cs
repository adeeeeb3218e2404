using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// A node of a check-box tree. A node added to another's <see cref="Branch"/> gets that node
    /// as its <see cref="Parent"/>; top-level nodes have none.
    /// </summary>
    public class Leaf : INotifyPropertyChanged
    {
        private string caption = string.Empty;
        private bool isChecked;

        public Leaf()
        {
            Branch = new BranchCollection(this);
        }

        public string Caption
        {
            get { return caption; }
            set
            {
                if (caption != value)
                {
                    caption = value;
                    OnPropertyChanged(nameof(Caption));
                }
            }
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        public Leaf Parent { get; private set; }

        public ObservableCollection<Leaf> Branch { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Children of a node; keeps each child's Parent pointing at the node.</summary>
        private sealed class BranchCollection : ObservableCollection<Leaf>
        {
            private readonly Leaf owner;

            public BranchCollection(Leaf owner)
            {
                this.owner = owner;
            }

            protected override void InsertItem(int index, Leaf item)
            {
                if (item != null)
                    item.Parent = owner;
                base.InsertItem(index, item);
            }
        }
    }
}

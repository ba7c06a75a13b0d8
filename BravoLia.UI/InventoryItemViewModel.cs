/*
 * Represents one product line in a stock count. It exposes the gap between counted and recorded
 * stock and that gap's cost value, and raises change notifications so bound views refresh when the
 * count is edited.
 */
using System;
using System.ComponentModel;

namespace BravoLia.UI
{
    public class InventoryItemViewModel : INotifyPropertyChanged
    {
        private decimal _countedStock;

        public Guid ProductId { get; set; }
        public string Sku { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal CurrentStock { get; set; }

        public decimal CountedStock
        {
            get => _countedStock;
            // Variance and VarianceValue have no setters of their own, so this setter also
            // notifies them; otherwise bound views would keep showing stale values.
            set
            {
                _countedStock = value;
                OnPropertyChanged(nameof(CountedStock));
                OnPropertyChanged(nameof(Variance));
                OnPropertyChanged(nameof(VarianceValue));
            }
        }

        public decimal UnitCost { get; set; }

        /// <summary>
        /// Negative when less is counted than recorded; for example, counted 8 against 10 gives -2,
        /// which at a unit cost of 1.5 values -3.
        /// </summary>
        public decimal Variance => CountedStock - CurrentStock;
        public decimal VarianceValue => Variance * UnitCost;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

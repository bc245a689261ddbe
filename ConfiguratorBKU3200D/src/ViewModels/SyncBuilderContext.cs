/*
 * Keeps two linked selections, main BKU → slave BKU → KL → sensor and area → zone, plus an
 * independent deluge veil. Selecting a deeper item fills in its ancestors, looked up in
 * Configuration from parts of its address or from its area number. Selecting a different ancestor
 * clears everything below it. Each setter acts only when the value changes, which ends the
 * setters' calls into each other. Each setter also assigns its own field last, after the ancestor
 * setters have finished clearing it.
 */
using ConfiguratorBKU3200D.Models;

namespace ConfiguratorBKU3200D.ViewModels
{
    class SyncBuilderContext : NotifyPropertyChanged
    {
        protected IBKU selectedMainBKU;
        public IBKU SelectedMainBKU
		{
			get
			{
				return selectedMainBKU;
			}
			set
			{
				// Clearing the slave BKU cascades to the KL and sensor through their setters.
				if (selectedMainBKU != value)
				{
					SelectedSlaveBKU = null;
					selectedMainBKU = value;
					OnPropertyChanged(nameof(SelectedMainBKU));
				}
			}
		}

        protected IBKU selectedSlaveBKU;
        public IBKU SelectedSlaveBKU
		{
			get
			{
				return selectedSlaveBKU;
			}
			set
			{
				if (selectedSlaveBKU != value)
				{
                    // The KL is cleared first. Setting a different main BKU then nulls
                    // selectedSlaveBKU, but the assignment below restores the new value.
                    SelectedKL = null;

					if(value!=null)
					{
                        // With no configuration, the main BKU becomes null while the slave is
                        // still selected.
                        SelectedMainBKU =  Configuration?.GetBKU(value.Address.MainBKUA);
                    }

                    selectedSlaveBKU = value;
					OnPropertyChanged(nameof(SelectedSlaveBKU));
				}
			}
		}
        protected IKL selectedKL;
        public IKL SelectedKL
		{
			get
			{
				return selectedKL;
			}
			set
			{
				if (selectedKL != value)
				{
					// The ancestors are set from the outside in. The slave setter nulls selectedKL
					// along the way, and the assignment below then stores the new KL.
					SelectedSensor = null;

					if (value != null)
					{
						SelectedMainBKU = Configuration?.GetBKU(value.Address.MainBKUA);
						SelectedSlaveBKU = Configuration?.GetBKU(value.Address.BKUA);
                    }
					
					selectedKL = value;
					OnPropertyChanged(nameof(SelectedKL));
				}
			}
		}

        protected ISensor selectedSensor;
        public ISensor SelectedSensor
        {
            get
            {
                return selectedSensor;
            }
            set
            { 
				if (selectedSensor != value)
				{
					// Nothing below a sensor exists to clear. Setting a different KL nulls
					// selectedSensor, which the following assignment overwrites.
					if (value != null)
					{
						SelectedMainBKU = Configuration?.GetBKU(value.Address.MainBKUA);
						SelectedSlaveBKU = Configuration?.GetBKU(value.Address.BKUA);
						SelectedKL = Configuration?.GetKL(value.Address.KLA);
					}

					selectedSensor = value;
					OnPropertyChanged(nameof(SelectedSensor));
				}
            }
        }

        protected IArea selectedArea;
        public IArea SelectedArea
        {
            get
            {
                return selectedArea;
            }
            set
            {
				if (selectedArea != value)
				{
					// A zone from a previous area is cleared whenever the area changes.
					SelectedZone = null;
					selectedArea = value;
					OnPropertyChanged(nameof(SelectedArea));
				}
                
            }
        }

        protected IZone selectedZone;
        public IZone SelectedZone
        {
            get
            {
                return selectedZone;
            }
            set
            {
				if (selectedZone != value)
				{
					// The area setter nulls selectedZone when the area differs, and the assignment
					// below puts the new zone back.
					if (value != null)
					{
						SelectedArea = Configuration?.GetArea(value.Area);
					}
					selectedZone = value;
					OnPropertyChanged(nameof(SelectedZone));
				}
            }
        }

		protected IDelugeVeil selectedDelugeVeil;
		public IDelugeVeil SelectedDelugeVeil
		{
			get
			{
				return selectedDelugeVeil;
			}
			set
			{
				// The deluge veil is not linked to any other selection.
				if (selectedDelugeVeil != value)
				{
					selectedDelugeVeil = value;
					OnPropertyChanged(nameof(SelectedDelugeVeil));
				}
			}
		}

		protected IConfiguration configuration;
		public IConfiguration Configuration
		{
			get
			{
				return configuration;
			}
			set
			{
				// The new configuration is stored and announced before the selections are cleared.
				configuration = value;
				OnPropertyChanged(nameof(Configuration));

				// Nulling the top selections cascades to slave BKU, KL, sensor and zone through
				// their setters. A selection made with no configuration has null ancestors, so
				// each level is nulled on its own too.
				SelectedMainBKU = null;
				SelectedSlaveBKU = null;
				SelectedKL = null;
				SelectedSensor = null;
				SelectedArea = null;
				SelectedZone = null;
				SelectedDelugeVeil = null;
            }
		}
    }
}

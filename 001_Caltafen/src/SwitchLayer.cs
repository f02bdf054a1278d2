/*
 * Holds a DataItem Value and a CaseUsed flag, which the DataItem constructor sets to false.
 */
namespace Caltafen
{
    public class SwitchLayer
    {
        public DataItem Value { get; set; }
        public bool CaseUsed { get; set; }

        public SwitchLayer()
        {
        }
        public SwitchLayer(DataItem v)
        {
            this.Value = v;
            this.CaseUsed = false;
        }
    }
}

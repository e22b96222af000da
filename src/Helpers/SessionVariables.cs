/*
 * Holds the decimal amounts of a Solvano session that PrintHelper reads for its slips; every
 * property can be freely set.
 */
namespace Resto.Front.Api.EvvaTor.Helpers
{
    public class SessionVariables
    {
        public decimal Subtotale { get; set; }
        public decimal Acconto { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal Dispensed { get; set; }
        public decimal NotDispensed { get; set; }
        public decimal Inserted { get; set; }
        public decimal Pagato { get; set; }
        public decimal Resto { get; set; }
    }
}

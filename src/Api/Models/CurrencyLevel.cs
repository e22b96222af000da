/*
 * Plain property bag with no behavior: a decimal value, a currency string, three integer level
 * counts, and type and routing strings.
 */
namespace Resto.Front.Api.EvvaTor.Api.Models
{
    internal class CurrencyLevel
    {
        public decimal Value { get; set; }
        public string Currency { get; set; }
        public int Level { get; set; }
        public int FloatLevel { get; set; }
        public int MaxLevel { get; set; }
        public string Type { get; set; }
        public string Routing { get; set; }
        
    }
}

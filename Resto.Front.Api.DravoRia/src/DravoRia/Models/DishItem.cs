/*
 * Holds a dish's name and total amount as a plain data pair.
 */
namespace Resto.Front.Api.DravoRia.Models
{
    internal class DishItem
    {
        public string Name { get; set; }
        public decimal TotalAmount { get; set; }
    }
}

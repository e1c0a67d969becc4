/*
 * Maps one row per order to the table named Client, with the order Id as primary key and an
 * optional BillList string.
 */
namespace Resto.Front.Api.DravoRia.LocalStorage.Models
{
    using System;
    using System.Data.Linq.Mapping;

    [Table(Name = "Client")]
    internal class Cheque
    {
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        internal Guid OrderId { get; set; }

        [Column(CanBeNull = true)]
        internal string BillList { get; set; }
    }
}

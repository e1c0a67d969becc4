/*
 * Holds a nullable income total and a nullable order count, and converts them to and from JSON
 * with Newtonsoft.Json.
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Api.TalnotixFiscalDriverPlugin.Models
{
    [Serializable]
    internal sealed class VerifierState
    {
        public decimal? TotalIncomeSum { get; set; }
        public int? OrdersBefore { get; set; }

        /// <summary>
        /// Сериализует переданное состояние
        /// </summary>
        /// <param name="verifierState">Состояние</param>
        public static string SerializeState(VerifierState verifierState)
        {
            return JsonConvert.SerializeObject(verifierState);
        }

        /// <summary>
        /// Десериализует переданное значение
        /// </summary>
        /// <param name="data">Строковое значение состояния</param>
        public static VerifierState DeserializeState(string data)
        {
            // Properties absent from the JSON stay null, and the JSON text null yields a null
            // state.
            return JsonConvert.DeserializeObject<VerifierState>(data);
        }
    }
}

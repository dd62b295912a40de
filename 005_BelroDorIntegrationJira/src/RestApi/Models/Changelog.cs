/*
 * Change history entry. The full constructor turns a null items argument into an empty array,
 * while the parameterless one leaves Items null. Neither constructor sets Created.
 */
using System;

namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class Changelog
    {
        public Changelog()
        {
            // Required for serialization/deserialization
        }

        public Changelog(
            string id,
            HistoryMetadata historyMetadata,
            ChangeDetails[] items = null)
        {
            Id = id;
            this.HistoryMetadata = historyMetadata;
            Items = items ?? new ChangeDetails[0];
        }

        public string Id { get; set; }

        public DateTime? Created { get; set; }

        public ChangeDetails[] Items { get; set; }

        public HistoryMetadata HistoryMetadata { get; set; }
    }
}

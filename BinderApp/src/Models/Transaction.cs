/*
 * A transaction mapped for SQLite-net, compared by its GUID, with display text built from its
 * type, number and date.
 */
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System;

namespace BinderApp.Models
{
    public class Transaction
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string TransactionGuid { get; set; }
        public string TransactionType { get; set; } = String.Empty;
        public string TransactionNumber { get; set; } = String.Empty;
        public string TransactionAbbr { get; set; }
        public string Entity { get; set; }
        public DateTime TransactionDate { get; set; }

        /// <summary>
        /// The slashes become the current culture's date separator, since '/' in a custom format
        /// string is replaced by it.
        /// </summary>
        public string TransactionDateFormatted { get { return TransactionDate.ToString("MM/dd/yyyy"); } }
        public string FullName { get { return TransactionType + " # " + TransactionNumber; } }

        public override bool Equals(object obj)
        {
            var item = obj as Transaction;
            if (item == null)
                return false;

            // Only TransactionGuid counts, so two instances with the same GUID, or both with a
            // null GUID, are equal. GetHashCode matches this by hashing the GUID and returning 0
            // for null.
            return this.TransactionGuid == item.TransactionGuid;
        }

        public override int GetHashCode()
        {
            return TransactionGuid?.GetHashCode() ?? 0;
        }
    }
}

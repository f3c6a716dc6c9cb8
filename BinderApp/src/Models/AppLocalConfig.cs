/*
 * Holds locally saved login state and settings as one row for the SQLite-net library, which
 * assigns Id on insert. The flags default to false, NetworkID to 0 and both dates to
 * DateTime.MinValue until a value is stored.
 */
using BinderApp.Helpers;
using Microsoft.Extensions.DependencyInjection;
using SQLite;
using System;
using BinderApp.i18n;

namespace BinderApp.Models
{
    public class  AppLocalConfig
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public bool RememberUserNamePass { get; set; } = false;
        public int NetworkID { get; set; } = 0;
        public DateTime LastLoggedDate { get; set; } = DateTime.MinValue;
        public bool FreeMessageShown { get; set; } = false;
        public DateTime LastReviewDate { get; set; } = DateTime.MinValue;

        public bool UseWifiForUploads { get; set; } = false;

        public bool FirstTimeWifiMessageShown { get; set; } = false;

    }
}

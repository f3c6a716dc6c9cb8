/*
 * Shared enumerations: upload Status values, search kinds, and client and connection kinds split
 * by gateway and by local or global access.
 */
using SQLite;
using SQLiteNetExtensions.Attributes;
using Xamarin.Forms;
using BinderApp.Helpers;

namespace BinderApp.Models
{
    public enum Status
    {
        /// <summary>
        /// Failed and WaitingToStart are the states that UploadProcessor.Push and IsRetryVisible
        /// treat as still pending.
        /// </summary>
        Failed,
        Uploading,
        Unknown,
        WaitingToStart,
        Success,
        NotFound,
        WaitingForWifi
    }

    public enum SearchType
    {
        Scan,
        Manual,
    }
    
    public enum ClientType
    {
        None,
        OnGateway,
        FullyOnline
    }

    public enum ConnectionType
    { 
        None,
        OnGatewayLocal,
        OnGatewayGlobal,
        FullyOnlineLocal,
        FullyOnlineGlobal
    }
}

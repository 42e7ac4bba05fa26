/*
 * Holds one discovered device for the Discover dialog: what the probe reply reported (endpoint
 * address, scopes, types, service addresses) plus fields that start empty, such as hostname,
 * manufacturer, model, page title, MAC, assigned model and RTSP preview. Those fields and the two
 * flags notify the dialog through ObservableModel.Set; Scopes, Types and XAddrs are plain
 * properties with no notification. IpAddress is recomputed on each read and raises none either.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelbeTia.Models
{
    /// <summary>A device found by discovery (WS-Discovery or subnet sweep), shown in the Discover dialog.</summary>
    public sealed class OnvifDeviceInfo : ObservableModel
    {
        private string? _endpointAddress;
        private string? _hostname;
        private string? _manufacturer;
        private string? _model;
        private string? _httpTitle;
        private string? _macAddress;
        private string? _assignedModel;
        private string? _rtspPreview;
        private bool _isSelected;
        private bool _isSaved;

        public string? EndpointAddress { get => _endpointAddress; set => Set(ref _endpointAddress, value); }
        public string? Scopes { get; set; }
        public string? Types { get; set; }
        public List<string> XAddrs { get; set; } = new();

        /// <summary>The host of the first XAddr.</summary>
        public string? IpAddress
        {
            get
            {
                var first = XAddrs.FirstOrDefault();
                return first != null && Uri.TryCreate(first, UriKind.Absolute, out var uri) ? uri.Host : null;
            }
        }

        public string? Hostname { get => _hostname; set => Set(ref _hostname, value); }
        public string? Manufacturer { get => _manufacturer; set => Set(ref _manufacturer, value); }
        public string? Model { get => _model; set => Set(ref _model, value); }
        public string? HttpTitle { get => _httpTitle; set => Set(ref _httpTitle, value); }
        public string? MacAddress { get => _macAddress; set => Set(ref _macAddress, value); }
        public string? AssignedModel { get => _assignedModel; set => Set(ref _assignedModel, value); }
        public string? RtspPreview { get => _rtspPreview; set => Set(ref _rtspPreview, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
        public bool IsSaved { get => _isSaved; set => Set(ref _isSaved, value); }
    }
}

/*
 * Describes one category tile with its own MQTT broker, grid size and control-panel state. Every
 * setter goes through ObservableModel.Set, so bound views hear of a change only when the new value
 * differs from the stored one; nullable fields stay null while unset.
 */
namespace WelbeTia.Models
{
    /// <summary>A category tile grouping cameras; raises PropertyChanged so its tile refreshes.</summary>
    public sealed class CategoryEntry : ObservableModel
    {
        /// <summary>
        /// Starts as an empty string, not null, until a name is assigned.
        /// </summary>
        private string _name = string.Empty;
        private string? _imagePath;
        private string? _mqttHost;
        private int? _mqttPort;
        private int? _gridRows;
        private int? _gridColumns;
        private bool? _isControlPanelCollapsed;

        public string Name { get => _name; set => Set(ref _name, value); }
        public string? ImagePath { get => _imagePath; set => Set(ref _imagePath, value); }
        public string? MqttHost { get => _mqttHost; set => Set(ref _mqttHost, value); }
        public int? MqttPort { get => _mqttPort; set => Set(ref _mqttPort, value); }
        public int? GridRows { get => _gridRows; set => Set(ref _gridRows, value); }
        public int? GridColumns { get => _gridColumns; set => Set(ref _gridColumns, value); }
        public bool? IsControlPanelCollapsed { get => _isControlPanelCollapsed; set => Set(ref _isControlPanelCollapsed, value); }
    }
}

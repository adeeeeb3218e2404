namespace BrireTo.SelmeVex.G4.Models
{
    /// <summary>
    /// Microphone Model contains name, nominal sensitivity (in mV/Pa @ 1 kHz @ 94 dB), and self-noise (in dB).
    /// </summary>
    public class MicrophoneModel
    {
        /// <summary>
        /// Name, nominal sensitivity and self-noise are stored exactly as given; the constructor
        /// and setters do no range checks.
        /// </summary>
        string _name;
        float _nomSensitivity;
        float _selfNoise;

        public MicrophoneModel(string name, float nomSensitivity, float selfNoise)
        {
            _name = name;
            _nomSensitivity = nomSensitivity;
            _selfNoise = selfNoise;
        }

        public string Name { get => _name; set => _name = value; }
        public float NomSensitivity { get => _nomSensitivity; set => _nomSensitivity = value; }
        public float SelfNoise { get => _selfNoise; set => _selfNoise = value; }
    }
}

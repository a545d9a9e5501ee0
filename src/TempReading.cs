namespace DiagPC
{
    public enum TempLevel { Ok, Warm, Hot, Critical }

    /// <summary>
    /// Leitura de temperatura de um sensor de hardware (CPU, GPU, disco, placa-mãe).
    /// </summary>
    public class TempReading
    {
        /// <summary>Nome do componente (ex.: "CPU", "GPU", "NVME", "Placa-mãe").</summary>
        public string Component { get; set; } = "";
        /// <summary>Nome do sensor (ex.: "CPU Package", "GPU Core", "Sensor #8").</summary>
        public string Sensor { get; set; } = "";
        /// <summary>Tipo do hardware (CPU, GPU, DiscoRígido, SSD, ou kind do LibreHardwareMonitor).</summary>
        public string Kind { get; set; } = "";

        /// <summary>Temperatura atual em °C.</summary>
        public double Celsius { get; set; }
        /// <summary>Pico de temperatura registrado (se disponível, senão atual).</summary>
        public double Peak { get; set; }

        /// <summary>Classificação baseada em limiares reais de hardware PC.</summary>
        public TempLevel Level => Celsius switch
        {
            >= 95 => TempLevel.Critical,   // >=95°C = dano térmico
            >= 85 => TempLevel.Hot,        // >=85°C = thermal throttling em laptops/Surface
            >= 70 => TempLevel.Warm,       // >=70°C = monitorar
            _ => TempLevel.Ok
        };
    }
}

namespace Bellalio.Models
{
    /// <summary>
    /// Modelo de dados para informações do ambiente Node.js
    /// </summary>
    public class NodeEnvironment
    {
        /// <summary>
        /// Indica se o Node.js está instalado no sistema
        /// </summary>
        public bool IsNodeInstalled { get; set; }
        
        /// <summary>
        /// Indica se o NPM está instalado no sistema
        /// </summary>
        public bool IsNpmInstalled { get; set; }
        
        /// <summary>
        /// Caminho completo para o executável do Node.js
        /// </summary>
        public string? NodePath { get; set; }
        
        /// <summary>
        /// Caminho completo para o executável do NPM
        /// </summary>
        public string? NpmPath { get; set; }
        
        /// <summary>
        /// Versão completa do Node.js (ex: v18.17.0)
        /// </summary>
        public string? NodeVersion { get; set; }
        
        /// <summary>
        /// Versão completa do NPM (ex: 9.6.7)
        /// </summary>
        public string? NpmVersion { get; set; }
        
        /// <summary>
        /// Versão principal do Node.js (número inteiro)
        /// </summary>
        public int NodeMajorVersion { get; set; }
        
        /// <summary>
        /// Versão principal do NPM (número inteiro)
        /// </summary>
        public int NpmMajorVersion { get; set; }
        
        /// <summary>
        /// Indica se está usando o Node.js embutido no executável
        /// </summary>
        public bool IsBundledNode { get; set; }
        
        /// <summary>
        /// Indica se está usando o Node.js instalado no sistema
        /// </summary>
        public bool IsSystemNode { get; set; }

        /// <summary>
        /// Indica se um MSI do Node.js foi encontrado no embedded, pasta Node da pasta de execução ou publish antes da pasta Bellalio.
        /// </summary>
        public bool IsNodeInstallerAvailable { get; set; }

        /// <summary>
        /// Caminho do MSI do Node.js embutido ou disponível ao lado do executável.
        /// </summary>
        public string? NodeInstallerPath { get; set; }
        
        /// <summary>
        /// Indica a origem de onde o Node.js foi encontrado
        /// Valores: "embedded", "appdata", "system" ou null se não encontrado
        /// </summary>
        public string? NodeSource { get; set; }
    }
}

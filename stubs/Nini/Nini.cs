// Substituto do Nini.Config (biblioteca de configuração não servida pelo NuGet), apenas com o que o serviço usa:
// seções de chaves lidas de e gravadas num arquivo XML (<Nini><Section Name><Key Name Value/></Section></Nini>)
// ou lidas de uma chave do registro, e a junção de fontes.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Nini.Config
{
    public interface IConfig
    {
        string Name { get; }
        string Get(string key);
        void Set(string key, object value);
        string GetString(string key);
        int GetInt(string key);
    }

    public interface IConfigSource
    {
        ConfigCollection Configs { get; }
        IConfig AddConfig(string name);
        void Merge(IConfigSource source);
    }

    public class ConfigCollection : List<IConfig>
    {
        public IConfig this[string name]
        {
            get { return this.FirstOrDefault(c => c.Name == name); }
        }
    }

    public class ConfigBase : IConfig
    {
        internal readonly Dictionary<string, string> Chaves = new Dictionary<string, string>();

        public ConfigBase(string name) { Name = name; }

        public string Name { get; private set; }

        public string Get(string key)
        {
            string _valor;
            return Chaves.TryGetValue(key, out _valor) ? _valor : null;
        }

        public void Set(string key, object value) { Chaves[key] = Convert.ToString(value); }

        public string GetString(string key) { return Get(key); }

        /// <summary>
        /// A missing key gives 0 in this stub, because Convert.ToInt32 turns a null string into 0.
        /// Nini instead throws an ArgumentException when the key has no value.
        /// </summary>
        public int GetInt(string key) { return Convert.ToInt32(Get(key)); }
    }

    public class ConfigSourceBase : IConfigSource
    {
        public ConfigCollection Configs { get; } = new ConfigCollection();

        public IConfig AddConfig(string name)
        {
            var _config = new ConfigBase(name);
            Configs.Add(_config);
            return _config;
        }

        public void Merge(IConfigSource source) { Configs.AddRange(source.Configs); }
    }

    public class XmlConfigSource : ConfigSourceBase
    {
        public XmlConfigSource() { }

        public XmlConfigSource(string path)
        {
            foreach (var _secao in XDocument.Load(path).Root.Elements("Section"))
            {
                IConfig _config = AddConfig((string)_secao.Attribute("Name"));
                foreach (var _chave in _secao.Elements("Key"))
                    _config.Set((string)_chave.Attribute("Name"), (string)_chave.Attribute("Value"));
            }
        }

        public void Save(string path)
        {
            new XElement("Nini", Configs.OfType<ConfigBase>().Select(c => new XElement("Section", new XAttribute("Name", c.Name),
                c.Chaves.Select(k => new XElement("Key", new XAttribute("Name", k.Key), new XAttribute("Value", k.Value)))))).Save(path);
        }
    }

    public class RegistryConfigSource : ConfigSourceBase
    {
        /// <summary>
        /// Lê os valores da chave do registro numa seção com o nome da última parte do caminho.
        /// </summary>
        public void AddMapping(RegistryKey baseKey, string path)
        {
            IConfig _config = AddConfig(path.Substring(path.LastIndexOf('\\') + 1));
            using (var _chave = baseKey.OpenSubKey(path))
                foreach (var _nome in _chave.GetValueNames())
                    _config.Set(_nome, _chave.GetValue(_nome));
        }
    }
}

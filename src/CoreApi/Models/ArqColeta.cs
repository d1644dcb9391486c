/*
 * Holds one record of three strings, Codbarr, Quantidade and Validade, set by the constructor and
 * kept in private backing fields behind read-write properties; no parsing or validation is done,
 * so numeric or date text stays exactly as passed.
 */
using System.Security.AccessControl;

namespace CoreApi.Models
{
    public class ArqColeta
    {
        private string _codbarr;
        private string _quantidade;
        private string _validade;

        /// <summary>
        /// Assigns through the property setters, so any logic later added to a setter also runs at
        /// construction.
        /// </summary>
        public ArqColeta(string codbarr,string quantidade,string validade)
        {
            this.Codbarr = codbarr;
            this.Quantidade = quantidade;
            this.Validade = validade;

        }
        
        public string Codbarr 
        { 
            get 
            { 
                return _codbarr; 
            } 
            set 
            { 
                _codbarr = value; 
            } 
        }
        public string Quantidade 
        { 
            get 
            { 
                return _quantidade; 
            } 
            set 
            { 
                _quantidade = value; 
            } 
        }
         public string Validade 
        { 
            get 
            { 
                return _validade; 
            } 
            set 
            { 
                _validade = value; 
            } 
        }
    }
}

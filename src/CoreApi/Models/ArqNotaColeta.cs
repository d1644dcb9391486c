/*
 * Carries one record of three strings, Id, Codbarr and Quantidade, filled by the constructor and
 * kept in private backing fields; values are stored as text with no conversion, so Quantidade is
 * never checked to be numeric.
 */
using FirebirdSql.Data.FirebirdClient;
using CoreApi.Connector;


namespace CoreApi.Models
{
    public class ArqNotaColeta
    {
        private string _id;
        private string _codbarr;
        private string _quantidade;

        /// <summary>
        /// Assigns through the properties, so a null or empty argument is stored unchanged and any
        /// code that reads the record later must handle it.
        /// </summary>
        public ArqNotaColeta(string id,string codbarr,string quantidade)
        {
            this.Id = id;
            this.Codbarr = codbarr;
            this.Quantidade = quantidade;

        }
        public string Id 
        { 
            get 
            { 
                return _id; 
            } 
            set 
            { 
                _id = value; 
            } 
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

    }
}

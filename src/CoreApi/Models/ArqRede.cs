/*
 * Pairs the constructor's name and path arguments into the settable strings Nomearq and Fullpath;
 * neither is checked, so the type does not ensure that the path exists or that the name matches
 * it.
 */
using FirebirdSql.Data.FirebirdClient;
using CoreApi.Connector;


namespace CoreApi.Models
{
    public class ArqRede
    {
        private string _nomearq;
        private string _fullpath;

        public ArqRede(string name,string path)
        {
            this.Nomearq = name;
            this.Fullpath = path;
        }
        public string Nomearq 
        { 
            get 
            { 
                return _nomearq; 
            } 
            set 
            { 
                _nomearq = value; 
            } 
        }
        public string Fullpath 
        { 
            get 
            { 
                return _fullpath; 
            } 
            set 
            { 
                _fullpath = value; 
            } 
        }

    }
}

using System.Collections.Generic;
using Mivavia.Fio;
using Mivavia.Logging;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Mivavia.Formats.Batchengine.Batch
{
    /// <summary>
    /// Version 1 reader of the batch.yaml file.
    /// </summary>
    public class V1Reader : IReader
    {
        /// <summary>
        /// Kept for the reader's lifetime; every getter reads from file.Tree, so later changes to
        /// that tree show up in the values returned.
        /// </summary>
        private IFile file;

        readonly Mivavia.Logging.Manager Log;
        
        /// <summary>
        /// Use a IFile as datasource
        /// </summary>
        /// <param name="file">IFile</param>
        public V1Reader(IFile file)
        {
            // Log must be set before Validate runs, because Validate writes each schema error
            // through it.
            Log = Mivavia.Logging.Manager.Instance;
            this.file = file;
            // Validation runs in the constructor, so a V1Reader never exists for a file that
            // failed the schema check.
            var schema = Validate();
            // Validate throws by itself when the schema check fails; this branch is reached only
            // when the validator's own "version" check returns false.
            if (!schema)
            {
                throw new Exception("batch.yaml is not valid");
            }
        }
        /// <summary>
        /// Get the API version of the file
        /// </summary>
        /// <returns>the api version as string</returns>
        public string GetAPIVersion()
        {
            return file.Tree.GetElement("apiversion");
        }

        /// <summary>
        /// Get the name of the batch
        /// </summary>
        /// <returns>the name of the batch</returns>
        public string GetName()
        {
            return file.Tree.GetElement("name");
        }
        /// <summary>
        /// Get the description of the batch
        /// </summary>
        /// <returns>the description of the batch</returns>
        public string GetDescription(){
            return file.Tree.GetElement("description");
        }
        /// <summary>
        /// Get the version of the bath
        /// </summary>
        /// <returns>the version of the batch</returns>
        public string GetVersion(){
            return file.Tree.GetElement("version");
        }

        /// <summary>
        /// Get the import part as subtree
        /// </summary>
        /// <returns>import subtree</returns>
        public ITree GetImport(){
            return file.Tree.GetSubTree("import");
        }

        /// <summary>
        /// Get the import files as Dictionary<string, string>
        /// </summary>
        /// <returns>a dictionary with all import files</returns>
        public Dictionary<string, string> GetImportFiles(){
            var DictFiles = new Dictionary<string, string>();
            ITree subTree = new Tree();
            // Contains matches any key holding the text "import", not only the exact key, so a key
            // such as "imports" also passes this test.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("import")) == null)  // if the key "import" does not exist return an empty dictionary
            {
                return DictFiles;
            }
            // A missing "files" key gives an empty dictionary rather than an exception from
            // GetSubTree below.
            if (file.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
            {
                return DictFiles;
            }
            try
            {
                // Any failure, including a null "files" value allowed by the schema, lands in the
                // catch and gives an empty result.
                subTree = file.Tree.GetSubTree("import.files"); // if there is an empty element "files" then return an empty dictionary
            }
                catch
            {
                return DictFiles;
            }
                var TreeKeys = subTree.GetAllKeys();
                foreach(string key in TreeKeys){
                    // Dictionary.Add throws if GetAllKeys ever yields the same key twice.
                    DictFiles.Add(key, subTree.GetElement(key));
                }
            return DictFiles;
        }

        /// <summary>
        /// Get the import containers as Dictionary<string, Dictionary<string, string>>
        /// </summary>
        /// <returns>a dictionary with all import containers</returns>
        public Dictionary<string,Dictionary<string,string>> GetImportContainers(){
            var DictContainers = new Dictionary<string,Dictionary<string,string>>();
            ITree subTree = new Mivavia.Fio.Tree();
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("import")) == null) // if the key "import" does not exist return an empty dictionary
            {
                return DictContainers;
            }
            if (file.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
            {
                return DictContainers;
            }
                try
                {
                    subTree = file.Tree.GetSubTree("import.containers"); // if there is an empty element "containers" then return an empty dictionary
                }
                catch
                {
                    return DictContainers;
                }
                var TreeKeys = subTree.GetAllKeys();
                List<string> Containers = new List<string>();
                // Every flattened key is looked at once and each container name kept once, so a
                // container with only an image, or with more fields, does not shift the others.
                for(int i = 0;i< TreeKeys.Count;i++){
                    //get the index and the name of the containers
                    string[] StrKeys = TreeKeys[i].Split('.');
                    // The part before the first dot is the container name, e.g. "web.image" gives
                    // "web".
                    string strContainer = StrKeys[0];
                    if (!Containers.Contains(strContainer)) Containers.Add(strContainer);
                }
                foreach(string container in Containers){
                    var DictContainer = new Dictionary<string, string>(); // prepare a new dictionary to hold the container values
                    string image = subTree.GetSubTree(container).GetElement("image"); // get the values
                    string tag = subTree.GetSubTree(container).GetElement("tag");
                    DictContainer.Add("image", image); //fill the new dictionary
                    DictContainer.Add("tag", tag);          
                    DictContainers.Add(container, DictContainer); // add the new dictionary with container name as key to the container dictionary
                }  
            return DictContainers;
        }

        /// <summary>
        /// Get the includes part as subtree
        /// </summary>
        /// <returns>the include subtree</returns>
        public ITree GetIncludes(){
            return file.Tree.GetSubTree("includes");
        }

        /// <summary>
        /// Get the include files as Dictionary<string, string>
        /// </summary>
        /// <returns>a dictionary with all include files</returns>
        public Dictionary<string, string> GetIncludeFiles(){
            var DictFiles = new Dictionary<string, string>();
            ITree subTree = new Tree();
            // As in GetImportFiles, a substring match on "includes" decides whether the section
            // exists.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null) // if the key "includes" does not exist return an empty dictionary
            {
                return DictFiles;
            }
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
            {
                return DictFiles;
            }
            try
            {
                subTree = file.Tree.GetSubTree("includes.files"); // if there is an empty element "files" then return an empty dictionary
            }
                catch
            {
                return DictFiles;
            }
                var TreeKeys = subTree.GetAllKeys();
                foreach(string key in TreeKeys){
                    DictFiles.Add(key, subTree.GetElement(key));
                }
            return DictFiles;
        }

        /// <summary>
        /// Get the include containers as Dictionary<string, Dictionary<string,string>>
        /// </summary>
        /// <returns>a dictionary with all include containers</returns>
        public Dictionary<string,Dictionary<string,string>> GetIncludeContainers(){
            var DictContainers = new Dictionary<string,Dictionary<string,string>>();
            ITree subTree = new Mivavia.Fio.Tree();
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null) // if the key "includes" does not exist return an empty dictionary
            {
                return DictContainers;
            }
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
            {
                return DictContainers;
            }
                try
                {
                    subTree = file.Tree.GetSubTree("includes.containers"); // if there is an empty element "containers" then return an empty dictionary
                }
                catch
                {
                    return DictContainers;
                }
                var TreeKeys = subTree.GetAllKeys();
                List<string> Containers = new List<string>();
                // Each container name is kept once, as in GetImportContainers.
                for(int i = 0;i< TreeKeys.Count;i++){
                    //get the index and the name of the containers
                    string[] StrKeys = TreeKeys[i].Split('.');
                    string strContainer = StrKeys[0];
                    if (!Containers.Contains(strContainer)) Containers.Add(strContainer);
                }
                foreach(string container in Containers){
                    var DictContainer = new Dictionary<string, string>(); // prepare a new dictionary to hold the container values
                    string image = subTree.GetSubTree(container).GetElement("image"); // get the values
                    string tag = subTree.GetSubTree(container).GetElement("tag");
                    DictContainer.Add("image", image); //fill the new dictionary
                    DictContainer.Add("tag", tag);          
                    DictContainers.Add(container, DictContainer); // add the new dictionary with container name as key to the container dictionary
                }  
            return DictContainers;
        }

        /// <summary>
        /// Get the run as ITree
        /// </summary>
        /// <returns>ITree (is synonymous for IList<object> in this case)</returns>
        public ITree GetRun(){
            // The list is wrapped in a new Tree under the key "run", so callers read it back with
            // GetList("run").
            ITree RunObject = new Tree();
            IList<object> RunTree = file.Tree.GetList("run");
            RunObject.SetList("run", RunTree);
            return RunObject;
        }
         /// <summary>
        /// Validates against a json-schema. This is a custom file - so the file is validated via IsValid  form the Extensions.
        /// If you are interested in validating your own custom files please see here: https://jsonschema.net/#/editor
        /// After validating you have the json-schema to input as string to the input field of IsValid
        /// </summary>
        /// <returns>a bool</returns>
        public bool Validate(){
                // Single quotes are accepted by JSchema.Parse, and trailing commas are tolerated
                // by its parser. Both "files" and "containers" are declared under
                // import.properties.
                JSchema schema = JSchema.Parse(@"
                {'type': 'object',
                'properties': {
	                'apiversion': {'type':'string'},
   	                'name': {'type': 'string'},
   	                'description': {'type': 'string'},
                    'version': {'type': 'string'},
                    'import' :{'type': 'object',
    	                'properties': {
        	                'files' : {'type': ['object','null']},
                            'containers': { 'type': ['object','null']},
                        },
                     },
  	                'includes': {'type': 'object',
    	                'properties': {
          	                'files': { 'type': ['object','null']},
                            'containers': { 'type': ['object','null']},
             
      	                },
  	                },
                    'run' : {'type' : ['array']},
                },
                'required' : ['apiversion', 'name', 'description', 'version', 'includes', 'run'],
                'additionalProperties' : false
                }
            ");
            // The schema is registered under the name "version", and the Validate call below looks
            // it up by that same name.
            file.Validator.SetSchemata( new Dictionary<string, JSchema>(){{"version",schema}});
            // The tree is turned into its string form and parsed again as JSON, so the schema
            // check sees the same structure that would be written out.
            var BatchJSON = JObject.Parse(file.Tree.Map.ToString());
            bool flag = file.Validator.Validate("version");
            // The JSON is checked twice, once by the file's own validator and once here; only this
            // second check throws and logs its messages.
            bool IsValid = BatchJSON.IsValid(schema, out IList<string> errorMessages);
                                if(!IsValid){

                        foreach(string strError in errorMessages){
                        Log.Error(Mivavia.Logging.Manager.channelDefault ,strError);
                        }
                        throw new Exception("batch.yaml format not valid. Please check the format of batch.yaml.");
                                }                                
            // Only the validator's result is returned; the IsValid result has already thrown if it
            // was false.
            return flag;
            }
            
        }
}

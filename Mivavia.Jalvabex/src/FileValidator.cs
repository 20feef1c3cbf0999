/*
 * Checks a file against a JSON Schema picked by the apiversion it declares, then returns the
 * file's parsed tree or throws AppException. Validate takes only the path from the given stream
 * and reads that path into a fresh IFile. It then calls HasApiversion so that the version can be
 * read, and that value selects one of the per-version methods. Each of those methods parses its
 * own schema text, installs it as the file's only schema under the key "validate", and returns the
 * validator's verdict. Every check overwrites that one slot, so the apiversion check must run
 * before the version check, and the tree is returned only after the version check passes.
 */
using System.Collections.Generic;
using System.IO;
using Mivavia.Fio;
using Mivavia.Logging;
using Newtonsoft.Json.Schema;


namespace Mivavia.Jalvabex
{
    /// <summary>
    /// These are the apiversion strings that Validate dispatches on. CONFIG_V1 and IMAGELIST_V1
    /// share the value "v1", so a file declaring "v1" is always checked with the CONFIG_V1 schema.
    /// </summary>
    internal class FileDefinition
    {
        /// <summary>
        /// Validate matches this string as a whole, so a file must carry this value character for
        /// character to get the user v1 schema.
        /// </summary>
        public const string USER_V1 = @"mivavia/kubeops/jalvabex/user/v1";
        public const string USER_V2 = @"mivavia/kubeops/jalvabex/user/v2";
        /// <summary>
        /// PACKAGE_V2 has one path segment fewer than PACKAGE_V3 and PACKAGE_V4. A package v2 file
        /// that copies the longer prefix therefore lands in Validate's default branch and is
        /// rejected as unsupported.
        /// </summary>
        public const string PACKAGE_V2 = @"mivavia/jalvabex/package/v2";
        public const string PACKAGE_V3 = @"mivavia/kubeops/jalvabex/package/v3";
        public const string PACKAGE_V4 = @"mivavia/kubeops/jalvabex/package/v4";
        /// <summary>
        /// IMAGELIST_V1 has no case of its own in Validate. A C# switch cannot hold two case labels
        /// with the same constant value, so only CONFIG_V1 stands for "v1" there.
        /// </summary>
        public const string IMAGELIST_V1 = @"v1";
        public const string CONFIG_V1 = @"v1";
        /// <summary>
        /// Config.ReadDefault compares the validated apiversion against these same two config
        /// constants, so changing either string changes what both classes accept.
        /// </summary>
        public const string CONFIG_V2 = @"mivavia/jalvabex/config/v2";
    }
    /// <summary>
    /// All checks are static methods that work on an IFile passed in or created in Validate, so
    /// calls share no state through static members of this class.
    /// </summary>
    public class FileValidator
    {
        private Manager Log = Manager.Instance;

        /// <summary>
        /// This runs first so that reading "apiversion" in Validate cannot miss. A missing value,
        /// or one that is not a string, fails here.
        /// </summary>
        public static bool HasApiversion(IFile fiofile)
        {
            // The schema is parsed anew on every call. It is the same text that CONFIG_V1 and
            // CONFIG_V2 use.
            var schema = JSchema.Parse(@"{
              'type': 'object',
              'properties': {
                'apiversion': {'type':'string'}
              },
               'required': ['apiversion']
            }");
            // Each check replaces the file's schema set with a single entry under the key
            // "validate", so only the most recent schema applies.
            fiofile.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"validate", schema}
            });
            // True means the root is an object with a string apiversion. False sends Validate
            // straight to its final throw.
            return fiofile.Validator.Validate("validate");
        }
        /// <summary>
        /// Reads the file at the stream's path, checks it against the schema chosen by its
        /// apiversion, and returns the parsed tree. Every failure throws AppException instead of
        /// returning null.
        /// </summary>
        public static ITree Validate(FileStream filestream)
        {
            // Each call gets a new IFile, so schemas set during an earlier Validate call cannot
            // carry over into this one.
            IFile fiofile = new Mivavia.Fio.File();
            // Only the stream's Name is used. The stream is closed first, whatever the outcome,
            // and content is read from disk by path.
            filestream.Close();
            // The tree read here is the one every successful branch below returns, so the caller
            // receives the same content that the schema check ran on.
            fiofile.Reader.Read(filestream.Name);
            if (HasApiversion(fiofile))
            {
                // GetElement takes a dotted path from the root. Here it reads a single top-level
                // key, the way Config later reads "spec.hub".
                string apiversion = fiofile.Tree.GetElement("apiversion");
                // Matching is exact and case-sensitive. Any unlisted apiversion, including one
                // that differs only in case, ends in the default branch.
                switch (apiversion)
                {
                    // Each case follows one pattern: run the matching schema method, return the
                    // tree on success, and otherwise throw with a message naming the version. A
                    // new version needs a constant, a schema method and a case here.
                    case FileDefinition.USER_V1:
                    {
                        // This call replaces the apiversion-only schema that HasApiversion
                        // installed on the same file.
                        var validate = USER_V1(fiofile);
                        if (validate)
                        {
                            return fiofile.Tree;
                        }
                        // Every AppException in this method uses code 0, so callers can tell a
                        // schema failure from an unsupported version only by the message text.
                        throw new AppException(0, @"Validating fail apiversion: mivavia/kubeops/jalvabex/user/v1 is invalid.");
                    }
                    case FileDefinition.USER_V2:
                    {
                        var validate = USER_V2(fiofile);
                        if (validate)
                        {
                            return fiofile.Tree;
                        }
                        throw new AppException(0, @"Validating fail apiversion: mivavia/kubeops/jalvabex/user/v2 is invalid.");
                    }
                    case FileDefinition.PACKAGE_V2:
                    {
                        var validate = PACKAGE_V2(fiofile);
                        if (validate)
                        {
                            return fiofile.Tree;
                        }
                        throw new AppException(0, @"Validating fail apiversion: mivavia/jalvabex/package/v2 is invalid.");
                    }
                    case FileDefinition.PACKAGE_V3:
                    {
                        var validate = PACKAGE_V3(fiofile);
                        if (validate)
                        {
                            return fiofile.Tree;
                        }
                        throw new AppException(0, @"Validating fail apiversion: mivavia/kubeops/jalvabex/package/v3 is invalid.");
                    }
                    case FileDefinition.PACKAGE_V4:
                    {
                        var validate = PACKAGE_V4(fiofile);
                        if (validate)
                        {
                            return fiofile.Tree;
                        }
                        throw new AppException(0, @"Validating fail apiversion: mivavia/kubeops/jalvabex/package/v4 is invalid.");
                    }
                    case FileDefinition.CONFIG_V1:
                    {
                        var validate = CONFIG_V1(fiofile);
                        if (validate)
                        {
                            return fiofile.Tree;
                        }
                        throw new AppException(0, @"Validating fail apiversion: v1 is invalid.");
                    }
                    case FileDefinition.CONFIG_V2:
                    {
                        var validate = CONFIG_V2(fiofile);
                        if (validate)
                        {
                            return fiofile.Tree;
                        }
                        throw new AppException(0, @"Validating fail apiversion: mivavia/jalvabex/config/v2 is invalid.");
                    }
                    default:
                    {
                        // The message embeds the raw value. For example, apiversion "V1" is
                        // reported as "V1 does not have support" and is not matched to CONFIG_V1.
                        throw new AppException(0, $"Validating fail apiversion: {apiversion} does not have support");
                    }
                }
               
            }
            // This is reached when apiversion is absent or not a string.
            throw new AppException(0, @"Validating fail file does not have apiversion.");

        }

        /// <summary>
        /// Requires apiversion, description, name, version and installation. Extra top-level keys
        /// are allowed through additionalProperties.
        /// </summary>
        public static bool USER_V1(IFile fiofile)
        {
            // includes is optional, but when present its files and containers must be objects, so
            // an includes section with files set to null fails this schema. The installation key
            // must be present and must be an object, but the schema requires no key inside it.
            var schema = JSchema.Parse(@"
            {'type': 'object',
            'properties': {
      	        'apiversion': {'type':'string'},
    	        'description': {'type': 'string'},
      	        'name': {'type': 'string'},
                'version': {'type': 'string'},
      	        'includes': {'type': 'object',
                    'properties': {
                        'files': { 'type': 'object'},
                        'containers': { 'type': 'object'}
        	        },                                      
       	        },
       	        'installation': {'type': 'object'},
        	        'properties': {
           		        'includes': { 'type': 'object'},
                	        'properties': {
                    	        'files': { 'type': ['object','null']},
                       	        'containers': { 'type': ['object','null']},
                             },
                        'tasks':  { 'type': 'array'},
               	        'required': ['tasks'],
                     },    	
  	        },
            'required' : ['apiversion','description','name','version','installation'],
            'additionalProperties': true
            }
            ");
         
            // SetSchemata replaces the set installed by HasApiversion, so Validate("validate") on
            // the next call runs only this user v1 schema.
            fiofile.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"validate", schema}
            });
            return fiofile.Validator.Validate("validate");
        }
        
        /// <summary>
        /// Same required keys as user v1. Update and delete sections are typed as objects when
        /// present but are not required.
        /// </summary>
        public static bool USER_V2(IFile fiofile)
        {
            // For example, a file with update given as a list fails, because update must be an
            // object when present. A file that leaves update and delete out entirely passes.
            var schema = JSchema.Parse(@"
            {
           'type':'object',
           'properties':{
              'apiversion':{
                 'type':'string'
              },
              'description':{
                 'type':'string'
              },
              'name':{
                 'type':'string'
              },
              'version':{
                 'type':'string'
              },
              'includes':{
                 'type':'object',
                 'properties':{
                    'files':{
                       'type':'object'
                    },
                    'containers':{
                       'type':'object'
                    }
                 }
              },
              'installation':{
                 'type':'object'
              },
              'properties':{
                 'includes':{
                    'type':'object'
                 },
                 'properties':{
                    'files':{
                       'type':[
                          'object',
                          'null'
                       ]
                    },
                    'containers':{
                       'type':[
                          'object',
                          'null'
                       ]
                    }
                 },
                 'tasks':{
                    'type':'array'
                 },
                 'required':[
                    'tasks'
                 ]
              },
              'update':{
                'type':'object'
             },
             'properties':{
                'includes':{
                   'type':'object'
                },
                'properties':{
                   'files':{
                      'type':[
                         'object',
                         'null'
                      ]
                   },
                   'containers':{
                      'type':[
                         'object',
                         'null'
                      ]
                   }
                },
                'tasks':{
                   'type':'array'
                },
                'required':[
                   'tasks'
                ]
             },
             'delete':{
                'type':'object'
             },
             'properties':{
                'includes':{
                   'type':'object'
                },
                'properties':{
                   'files':{
                      'type':[
                         'object',
                         'null'
                      ]
                   },
                   'containers':{
                      'type':[
                         'object',
                         'null'
                      ]
                   }
                },
                'tasks':{
                   'type':'array'
                },
                'required':[
                   'tasks'
                ]
             }
           },
           'required':[
              'apiversion',
              'description',
              'name',
              'version',
              'installation'
           ],
           'additionalProperties':true
        }
            ");
            fiofile.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"validate", schema}
            });
            return fiofile.Validator.Validate("validate");
        }

        /// <summary>
        /// Package v2 requires includes, and includes must hold files as an array or null. The key
        /// 'installation.tasks' names a literal top-level property, not the tasks entry inside
        /// installation.
        /// </summary>
        public static bool PACKAGE_V2(IFile fiofile)
        {
            // Worked cases: includes with files as an empty list passes. includes with no files
            // key fails, because files is required. files given as a mapping fails, because a
            // mapping is not an array. Unlike v3 and v4, installation is optional here and has no
            // inner requirements.
            var schema = JSchema.Parse(@"
            {'type': 'object',
              'properties': {
                'apiversion': {'type':'string'},
                'description': {'type': 'string'},
                'name': {'type': 'string'},
                'version': {'type': 'string'},
                'includes': {'type': 'object',
                            'properties': {
                                'files': { 'type': ['array', 'null']},
                      
                            },'required': ['files'],
              
                       },
                'installation': {'type': 'object'},
                'installation.tasks': { 'type': 'array'}
              },
                  'required': ['apiversion','description','name','version','includes']
            }
            ");
            // The key set here must match the name passed to Validate on the next call. Both use
            // "validate".
            fiofile.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"validate", schema}
            });
            return fiofile.Validator.Validate("validate");
        }
        /// <summary>
        /// Package v3 types includes.files as an object rather than an array. Each of installation,
        /// update and delete, when present, must contain a batchengine object.
        /// </summary>
        public static bool PACKAGE_V3(IFile fiofile)
        {
            // includes is required but its files key is not, so an empty includes passes. If files
            // is present it must be a mapping, the reverse of package v2, which needs an array.
            // installation, update and delete are all optional, but any of them that appears
            // without batchengine, such as an empty update section, fails.
            var schema = JSchema.Parse(@"
            {'type': 'object',
              'properties': {
                'apiversion': {'type':'string'},
                'description': {'type': 'string'},
                'name': {'type': 'string'},
                'version': {'type': 'string'},
                'includes': {'type': 'object',
                            'properties': {
                                'files': { 'type': 'object'},
                            },
                       },
                'installation': {'type': 'object',
                                'properties': {
                                    'batchengine': { 'type': 'object'},
                                },'required': ['batchengine'],
                        },
                'update': {'type': 'object',
                                'properties': {
                                    'batchengine': { 'type': 'object'},
                                },'required': ['batchengine'],
                        },
                'delete': {'type': 'object',
                                'properties': {
                                    'batchengine': { 'type': 'object'},
                                },'required': ['batchengine'],
                        },
                
              },
                  'required': ['apiversion', 'name', 'description', 'version', 'includes']
            }
            ");
            fiofile.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"validate", schema}
            });
            // Returns false for any violation, for example installation present without
            // batchengine. Validate turns that false into an AppException naming package v3.
            return fiofile.Validator.Validate("validate");
        }

        /// <summary>
        /// This schema is identical to package v3. A change to one will not carry over to the
        /// other.
        /// </summary>
        public static bool PACKAGE_V4(IFile fiofile)
        {
            // The same worked cases as package v3 apply. A file whose delete section lacks
            // batchengine fails. A file with no installation, update or delete at all passes if
            // the five required top-level keys are present.
            var schema = JSchema.Parse(@"
            {'type': 'object',
              'properties': {
                'apiversion': {'type':'string'},
                'description': {'type': 'string'},
                'name': {'type': 'string'},
                'version': {'type': 'string'},
                'includes': {'type': 'object',
                            'properties': {
                                'files': { 'type': 'object'},
                            },
                       },
                'installation': {'type': 'object',
                                'properties': {
                                    'batchengine': { 'type': 'object'},
                                },'required': ['batchengine'],
                        },
                'update': {'type': 'object',
                                'properties': {
                                    'batchengine': { 'type': 'object'},
                                },'required': ['batchengine'],
                        },
                'delete': {'type': 'object',
                                'properties': {
                                    'batchengine': { 'type': 'object'},
                                },'required': ['batchengine'],
                        },
                
              },
                  'required': ['apiversion', 'name', 'description', 'version', 'includes']
            }
            ");
            fiofile.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"validate", schema}
            });
            return fiofile.Validator.Validate("validate");
        }
        /// <summary>
        /// Only apiversion is checked, so spec and its keys are not validated here. A missing key
        /// surfaces later in the Config getters.
        /// </summary>
        public static bool CONFIG_V1(IFile fiofile)
        {
            // This is the same schema text as HasApiversion, which the file has already passed
            // before Validate dispatches here.
            var schema = JSchema.Parse(@"{
              'type': 'object',
              'properties': {
                'apiversion': {'type':'string'}
              },
               'required': ['apiversion']
            }");
            // The schema is installed under the same "validate" key, replacing the identical
            // schema that HasApiversion set, so the validator runs the same check a second time.
            fiofile.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"validate", schema}
            });
            return fiofile.Validator.Validate("validate");
        }
        /// <summary>
        /// Like CONFIG_V1, only a string apiversion is required. The spec.logging and
        /// spec.housekeeping values are not type-checked.
        /// </summary>
        public static bool CONFIG_V2(IFile fiofile)
        {
            // Only apiversion is required, so a v2 config without spec.logging or
            // spec.housekeeping passes here. Those keys are read only later, by the Config
            // getters.
            var schema = JSchema.Parse(@"{
              'type': 'object',
              'properties': {
                'apiversion': {'type':'string'}
              },
               'required': ['apiversion']
            }");
            fiofile.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"validate", schema}
            });
            return fiofile.Validator.Validate("validate");
        }
    }
}

/*
 * Rejects operations whose package or build file declares an apiversion the operation cannot
 * handle, acting as an observer for install, build, pull, push, update and delete. Each OnNext
 * reads the apiversion element and throws AppException 99 for any value outside its accepted set.
 * Install and pull accept the V2, V3 and V4 package versions, build the V1 and V2 user versions,
 * push V3 and V4, and update and delete only V4. Push alone opens package.yaml itself, while the
 * others read an already parsed tree; OnCompleted and OnError do nothing.
 */
using Mivavia.Fio;
using Mivavia.Jalvabex.Data;
using System;
using System.IO;

namespace Mivavia.Jalvabex.Observer
{
    internal class APIChecker : IObserver<Data.Install>, IObserver<Data.Build>, IObserver<Data.Pull>, IObserver<Data.Push>, IObserver<Data.Delete>, IObserver<Data.Update>
    {
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(Data.Install value)
        {
            // The case labels are constants, so the match is exact; any other value, including a
            // differently cased one, falls to default.
            switch ( value.PackageTree.GetElement("apiversion") )
            {
                case FileDefinition.PACKAGE_V2:
                    break;
                case FileDefinition.PACKAGE_V3:
                    break;
                case FileDefinition.PACKAGE_V4:
                    break;
                default:
                    throw new AppException( 99, "Apiversion is not supported." );
            }
        }

         public void OnNext(Data.Build value)
        {
            // Build reads Tree rather than PackageTree and checks user-file versions, not package
            // versions.
            switch ( value.Tree.GetElement("apiversion") )
            {
                case FileDefinition.USER_V1:
                    break;
                case FileDefinition.USER_V2:
                    break;
                default:
                    throw new AppException( 99, "Apiversion is not supported." );
            }
        }

        public void OnNext(Data.Pull value)
        {
            switch ( value.PackageTree.GetElement("apiversion") )
            {
                case FileDefinition.PACKAGE_V2:
                    break;
                case FileDefinition.PACKAGE_V3:
                    break;
                case FileDefinition.PACKAGE_V4:
                    break;
                default:
                    throw new AppException( 99, "Apiversion is not supported." );
            }
        }

        public void OnNext(Data.Push value)
        {
            // Push reads package.yaml from the push workspace itself rather than from a supplied
            // tree, and it accepts only v3 and v4. FileValidator.Validate closes the stream.
            FileStream packageFile = System.IO.File.OpenRead( value.PushWorkspaceInfo.Path + "/package.yaml");
            ITree packageTree = FileValidator.Validate(packageFile);
            switch ( packageTree.GetElement("apiversion") )
            {
                case FileDefinition.PACKAGE_V3:
                    break;
                case FileDefinition.PACKAGE_V4:
                    break;
                default:
                    throw new AppException ( 99, "Apiversion is not supported." );
            }
        }

        public void OnNext(Data.Update value)
        {
            // Update and Delete accept V4 only, the same single version PackageV4 acts on.
            switch ( value.PackageTree.GetElement("apiversion") )
            {
                case FileDefinition.PACKAGE_V4:
                    break;
                default:
                    throw new AppException( 99, "Apiversion is not supported." );
            }
        }

        public void OnNext(Data.Delete value)
        {
            switch ( value.PackageTree.GetElement("apiversion") )
            {
                case FileDefinition.PACKAGE_V4:
                    break;
                default:
                    throw new AppException( 99, "Apiversion is not supported." );
            }
        }
    }
}

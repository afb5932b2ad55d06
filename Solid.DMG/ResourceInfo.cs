/*
 * Reads and writes the plist that describes a disk image's resource fork. The block tables live
 * under Root, in "resource-fork" and then "blkx", as an array of dictionaries. Deserialize turns
 * each array element into a ResourceBlock. Serialize does the reverse and adds a new
 * "resource-fork" entry to Root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Solid.Common;
using Solid.Common.Extensions;
using Solid.MachO;

namespace Solid.DMG
{
    public class ResourceInfo: Plist
    {
        /// <summary>
        /// One entry per "blkx" array element, kept in array order.
        /// </summary>
        public List< ResourceBlock > Blocks;

        public ResourceInfo(): base()
        {
            this.Blocks = new List< ResourceBlock >();
        }

        /// <summary>
        /// Parses the plist from the bytes first, since Deserialize reads from Root.
        /// </summary>
        public ResourceInfo( byte[] Data ): this()
        {
            using( MemoryStream Stream = new MemoryStream( Data ) )
            {
                base.Open( Stream );
                this.Deserialize();
            }
        }

        /// <summary>
        /// Root must not already hold "resource-fork", because Dictionary.Add throws on a duplicate
        /// key.
        /// </summary>
        public void Serialize()
        {
            Dictionary< string, object > Dict  = new Dictionary< string, object >();
            List< object >               Array = new List< object >();
            
            foreach( ResourceBlock Block in this.Blocks )
            {
                Array.Add( Block.Serialize() );
            }

            Dict.Add( "blkx", Array );
            ( ( Dictionary< string, object > )this.Root ).Add( "resource-fork", Dict );
        }

        /// <summary>
        /// Throws InvalidDataException when "resource-fork" or "blkx" is missing or has the wrong
        /// type. Blocks are appended to whatever Blocks already holds.
        /// </summary>
        public void Deserialize()
        {
            KeyValuePair< string, object >?           Entry      = ( ( Dictionary< string, object > )this.Root ).Where( ( Pair ) => { return Pair.Key == "resource-fork"; } ).SingleOrDefault();
            Dictionary< string, object >              Dict       = ( Entry ?? throw new InvalidDataException( "Unable to locate resource-fork" ) ).Value as Dictionary< string, object >;
            Entry                                                = Dict.FirstOrDefault( ( Pair ) => { return Pair.Key == "blkx"; } );

            if( Dict == null )
            {
                throw new InvalidDataException( "Invalid type for resource-fork" );
            }

            List< object >                            BlkxValue  = ( Entry ?? throw new InvalidDataException( "Unable to locate blkx" ) ).Value as List< object >;
            List< object >                            Blkx       = ( BlkxValue ?? throw new InvalidDataException( "Invalid type for blkx" ) );
            
            // Each element is passed to ResourceBlock, which decodes the block's table bytes from
            // its "Data" value.
            foreach( object Obj in Blkx )
            {
                Dictionary< string, object > Block = Obj as Dictionary< string, object >;
                
                this.Blocks.Add( new ResourceBlock( Block ) );
            }
        }

        public void Print()
        {
            int Index = 0;

            foreach( ResourceBlock Block in this.Blocks )
            {
                Trace.WriteLine( String.Format( "Block #{0}", Index++ ) );
                Trace.Indent();
                Block.Print();
                Trace.Unindent();
            }
        }
    }
}

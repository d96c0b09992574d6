using ES;
using ES.Constraints;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Common {
using ES;

  // Schema patcher - assembles packer functions from schema information
  public static class DataPackerAssembler {
        public static string[] defaultSizeFields = new string[] { "bits" };

        // Generate pack IL code for a given field
        public static void GeneratePackCode(ILGenerator generator, FieldInfo field, SizeAttribute size, string packerMethod) {
          // The overload is chosen by exact parameter types (field type, int), so a field type
          // with no matching BitPacker overload fails here when the packer is assembled, not at
          // run time.
          MethodInfo meth = typeof( BitPacker ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { field.FieldType, typeof( int ) }, null );

          if ( meth == null )
            throw new Exception( "Cannot find packer method! - " + packerMethod );

          // Argument 1 is pushed first because it is the instance the call runs on; the field
          // value and width must follow in parameter order.
          generator.Emit( OpCodes.Ldarg_1 );                // put this value (which is basically BitPacker reference) on the stack
          generator.Emit( OpCodes.Ldarg_0 );                // put the first arg onto the stack (which is this schema object)
          generator.Emit( OpCodes.Ldfld, field );           // load the field

          // if size is not defined then assume packer's default size
          if ( size == null )
          {
            // With no Size attribute, the bit width is taken from the optional parameter's default
            // on the packer method; the cast throws if that parameter has no default value
            // declared.
            int len = (int)meth.GetParameters()[1].DefaultValue;
            generator.Emit( OpCodes.Ldc_I4, len );          // load default len arg onto the stack
          }
          else
          {
            generator.Emit( OpCodes.Ldc_I4, size.bits );    // load len arg onto the stack
          }

          // Call rather than Callvirt: the BitPacker reference is not null-checked by the call
          // itself.
          generator.Emit( OpCodes.Call, meth );             // this instance, field value, Int32 len; note - 'this' is native method's 'this', which is BitPacker
        }

        public static void GeneratePackSingleCode(ILGenerator generator, FieldInfo field, SizeAttribute size, string packerMethod) {
          generator.Emit( OpCodes.Ldarg_1 );                // put this value (which is basically BitPacker) on the stack
          generator.Emit( OpCodes.Ldarg_0 );                // put the first arg onto the stack (which is this schema object)
          generator.Emit( OpCodes.Ldfld, field );           // load the field

          // if size is not defined then assume packer's default size
          if ( size == null ) {
            // With no Size attribute the one-argument overload is used, so the packer's own
            // full-width float encoding applies.
            MethodInfo meth = typeof( BitPacker ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(Single) }, null );

            if ( meth == null ) {
              throw new Exception( "Cannot find packer method! - " + packerMethod );
            }

            generator.Emit( OpCodes.Call, meth );           // this instance, Single value
            return;
          }
          else {
            // A Size attribute selects the four-argument overload; sign, exponent and mantissa are
            // pushed in that order to match its parameters.
            MethodInfo meth = typeof( BitPacker ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( Single ), typeof( int ), typeof( int ), typeof( int ) }, null );

            if ( meth == null ) {
              throw new Exception( "Cannot find packer method! - " + packerMethod );
            }

            generator.Emit( OpCodes.Ldc_I4, size.sign );
            generator.Emit( OpCodes.Ldc_I4, size.exponent );
            generator.Emit( OpCodes.Ldc_I4, size.bits );

            generator.Emit( OpCodes.Call, meth );           // this instance, Single value, Int32 sign, Int32 exponent, Int32 mantissa
            return;
          }
        }

        public static void GeneratePackBoolCode( ILGenerator generator, FieldInfo field ) {
          // A bool is written through the byte packer with a fixed width of 1 bit, so only 0 or 1
          // survives the round trip.
          MethodInfo meth = typeof( BitPacker ).GetMethod( "PackByte", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( byte ), typeof( int ) }, null );

          if ( meth == null )
            throw new Exception( "Cannot find packer method! - PackByte" );

          generator.Emit( OpCodes.Ldarg_1 );                // put this value (which is basically BitPacker) on the stack
          generator.Emit( OpCodes.Ldarg_0 );                // put the first arg onto the stack (which is this schema object)
          generator.Emit( OpCodes.Ldfld, field );           // load the field

          generator.Emit( OpCodes.Ldc_I4, 1 );              // load len arg onto the stack
          generator.Emit( OpCodes.Call, meth );             // this instance, byte value, Int32 len
        }

        public static void GeneratePackStringCode(ILGenerator generator, FieldInfo field, SizeAttribute size) {
          MethodInfo meth = typeof( BitPacker ).GetMethod( "PackString", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( string ), typeof( int ) }, null );

          if ( meth == null )
            throw new Exception( "Cannot find packer method! - PackString" );

          generator.Emit( OpCodes.Ldarg_1 );                // put this value (which is basically BitPacker) on the stack
          generator.Emit( OpCodes.Ldarg_0 );                // put the first arg onto the stack (which is this schema object)
          generator.Emit( OpCodes.Ldfld, field );           // load the field

          // if size is not defined then assume packer's default size
          if ( size == null )
          {
            // The string width default comes from the second parameter of PackString, matching the
            // unpack side, which reads the first parameter of UnpackString.
            int len = (int)meth.GetParameters()[1].DefaultValue;
            generator.Emit( OpCodes.Ldc_I4, len );          // load default len arg onto the stack
          }
          else
          {
            generator.Emit( OpCodes.Ldc_I4, size.bits );    // load len arg onto the stack
          }

          generator.Emit( OpCodes.Call, meth );             // this instance, string value, Int32 len
        }

        // Generate pack IL code for a given Enum field. Always pack as UInt32 with fixed size defined by metadata
        public static void GeneratePackEnumCode(ILGenerator generator, FieldInfo field, int bits) {
          // Enums are widened to UInt32 regardless of their declared underlying type, so the
          // caller's bit count must fit every enum value used.
          MethodInfo meth = typeof( BitPacker ).GetMethod( "PackUInt32", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( uint ), typeof( int ) }, null );

          if ( meth == null )
            throw new Exception( "Cannot find packer method! - PackUInt32" );

          generator.Emit( OpCodes.Ldarg_1 );                // put this value (which is basically BitPacker) on the stack
          generator.Emit( OpCodes.Ldarg_0 );                // put the first arg onto the stack (which is this schema object)
          generator.Emit( OpCodes.Ldfld, field );           // load the field

          generator.Emit( OpCodes.Ldc_I4, bits );           // load len arg onto the stack
          generator.Emit( OpCodes.Call, meth );             // this instance, UInt32 value, Int32 len
        }

        // Generate pack IL code for a given field with type cast
        public static void GeneratePackCustomSingleCode<CastType>(ILGenerator generator, FieldInfo field, SizeAttribute size, string packerMethod) {
          generator.Emit( OpCodes.Ldarg_1 );                 // put this value (which is basically BitPacker) on the stack
          generator.Emit( OpCodes.Ldarg_0 );                 // put the first arg onto the stack (which is this schema object)
          generator.Emit( OpCodes.Ldfld, field );            // load the field

          // if size is not defined then assume packer's default size
          if ( size == null ) {
            MethodInfo meth = typeof( BitPacker ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( CastType ) }, null );

            if ( meth == null ) {
              throw new Exception( "Cannot find packer method! - " + packerMethod );
            }

            generator.Emit( OpCodes.Call, meth );             // this instance, CastType value
            return;
          }
          else {
            MethodInfo meth = typeof( BitPacker ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( CastType ), typeof( int ), typeof( int ), typeof( int ) }, null );

            if ( meth == null ) {
              throw new Exception( "Cannot find packer method! - " + packerMethod );
            }

            generator.Emit( OpCodes.Ldc_I4, size.sign );
            generator.Emit( OpCodes.Ldc_I4, size.exponent );
            generator.Emit( OpCodes.Ldc_I4, size.bits );

            generator.Emit( OpCodes.Call, meth );              // this instance, CastType value, Int32 sign, Int32 exponent, Int32 mantissa
            return;
          }
        }

        // Generate unpack IL code for a given field
        public static void GenerateUnpackCode(ILGenerator generator, FieldInfo field, SizeAttribute size, string unpackerMethod) {
          MethodInfo meth = typeof( BitPacker ).GetMethod( unpackerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(Int32) }, null );

          if ( meth == null )
            throw new Exception( "Cannot find unpacker method! - " + unpackerMethod );

          // The object is pushed before the unpacker so that Stfld, after the call, finds it
          // beneath the returned value.
          generator.Emit( OpCodes.Ldarg_0 );                // this (ie the object this method is being called on)
          generator.Emit( OpCodes.Ldarg_1 );                // put the first arg onto the stack (which is this unpacker object)

          // if size is not defined then assume packer's default size
          if ( size == null )
          {
            // The width parameter is the first one here because unpack methods take no value
            // argument.
            int len = (int)meth.GetParameters()[0].DefaultValue;
            generator.Emit( OpCodes.Ldc_I4, len );          // load default len arg onto the stack
          }
          else
          {
            generator.Emit( OpCodes.Ldc_I4, size.bits );    // load len arg onto the stack
          }

          generator.Emit( OpCodes.Call, meth );             // this instance, Int32 len
          generator.Emit( OpCodes.Stfld, field );           // set the field to the return value
        }

        // Generate unpack IL code for a given field
        public static void GenerateUnpackSingleCode(ILGenerator generator, FieldInfo field, SizeAttribute size, string unpackerMethod) {
          // if size is not defined then assume packer's default size
          if ( size == null ) {
            // The parameterless unpack overload must mirror the parameterless pack overload chosen
            // when the same field has no Size attribute.
            MethodInfo meth = typeof( BitPacker ).GetMethod( unpackerMethod, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null );

            if ( meth == null ) {
              throw new Exception( "Cannot find packer method! - " + unpackerMethod );
            }

            generator.Emit( OpCodes.Ldarg_0 );                // this (ie the object this method is being called on)
            generator.Emit( OpCodes.Ldarg_1 );                // put the first arg onto the stack (which is this unpacker object)

            generator.Emit( OpCodes.Call, meth );             // this instance
            generator.Emit( OpCodes.Stfld, field );           // set the field to the return value

            return;
          }
          else {
            MethodInfo meth = typeof( BitPacker ).GetMethod( unpackerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( Int32 ), typeof( Int32 ), typeof( Int32 ) }, null );

            if ( meth == null ) {
              throw new Exception( "Cannot find packer method! - " + unpackerMethod );
            }

            generator.Emit( OpCodes.Ldarg_0 );                // this (ie the object this method is being called on)
            generator.Emit( OpCodes.Ldarg_1 );                // put the first arg onto the stack (which is this unpacker object)

            generator.Emit( OpCodes.Ldc_I4, size.sign );
            generator.Emit( OpCodes.Ldc_I4, size.exponent );
            generator.Emit( OpCodes.Ldc_I4, size.bits );

            generator.Emit( OpCodes.Call, meth );             // this instance, Int32 sign, Int32 exponent, Int32 mantissa
            generator.Emit( OpCodes.Stfld, field );           // set the field to the return value

            return;
          }
        }

        // Generate unpack IL code for a given bool field
        public static void GenerateUnpackBoolCode( ILGenerator generator, FieldInfo field ) {
          // A bool reads back 1 bit; the byte returned is stored straight into the bool field.
          MethodInfo meth = typeof( BitPacker ).GetMethod( "UnpackByte", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( Int32 ) }, null );

          if ( meth == null )
            throw new Exception( "Cannot find packer method! - UnpackByte" );

          generator.Emit( OpCodes.Ldarg_0 );                // this (ie the object this method is being called on)
          generator.Emit( OpCodes.Ldarg_1 );                // put the first arg onto the stack (which is this unpacker object)

          generator.Emit( OpCodes.Ldc_I4, 1 );              // load len arg onto the stack

          generator.Emit( OpCodes.Call, meth );             // this instance, Int32 len
          generator.Emit( OpCodes.Stfld, field );           // set the field to the return value
        }


        // Generate unpack IL code for a given string field
        public static void GenerateUnpackStringCode(ILGenerator generator, FieldInfo field, SizeAttribute size) {
          MethodInfo meth = typeof( BitPacker ).GetMethod( "UnpackString", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( Int32 ) }, null );

          if ( meth == null )
            throw new Exception( "Cannot find packer method! - UnpackString" );

          generator.Emit( OpCodes.Ldarg_0 );                // this (ie the object this method is being called on)
          generator.Emit( OpCodes.Ldarg_1 );                // put the first arg onto the stack (which is this unpacker object)

          // if size is not defined then assume packer's default size
          if ( size == null )
          {
            int len = (int)meth.GetParameters()[0].DefaultValue;
            generator.Emit( OpCodes.Ldc_I4, len );          // load default len arg onto the stack
          }
          else
          {
            generator.Emit( OpCodes.Ldc_I4, size.bits );    // load len arg onto the stack
          }

          generator.Emit( OpCodes.Call, meth );             // this instance, Int32 len
          generator.Emit( OpCodes.Stfld, field );           // set the field to the return value
        }

        // Generate unpack IL code for a given Enum field. Always unpack as UInt32 with fixed size defined by metadata
        public static void GenerateUnpackEnumCode(ILGenerator generator, FieldInfo field, int bits) {
          MethodInfo meth = typeof( BitPacker ).GetMethod( "UnpackUInt32", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( Int32 ) }, null );

          if ( meth == null )
            throw new Exception( "Cannot find packer method! - UnpackUInt32" );

          generator.Emit( OpCodes.Ldarg_0 );                // this (ie the object this method is being called on)
          generator.Emit( OpCodes.Ldarg_1 );                // put the first arg onto the stack (which is this unpacker object)

          generator.Emit( OpCodes.Ldc_I4, bits );           // load len arg onto the stack

          generator.Emit( OpCodes.Call, meth );             // this instance, Int32 len
          generator.Emit( OpCodes.Stfld, field );           // set the field to the return value
        }

        /// <summary>
        /// Same shape as GenerateUnpackSingleCode; the unpacker method name decides the returned
        /// type, which must match the field.
        /// </summary>
        public static void GenerateUnpackCustomSingleCode(ILGenerator generator, FieldInfo field, SizeAttribute size, string unpackerMethod) {
          // if size is not defined then assume packer's default size
          if ( size == null ) {
            MethodInfo meth = typeof( BitPacker ).GetMethod( unpackerMethod, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null );

            if ( meth == null ) {
              throw new Exception( "Cannot find packer method! - " + unpackerMethod );
            }

            generator.Emit( OpCodes.Ldarg_0 );                // this (ie the object this method is being called on)
            generator.Emit( OpCodes.Ldarg_1 );                // put the first arg onto the stack (which is this unpacker object)

            generator.Emit( OpCodes.Call, meth );             // this instance
            generator.Emit( OpCodes.Stfld, field );           // set the field to the return value
            return;
          }
          else {
            MethodInfo meth = typeof( BitPacker ).GetMethod( unpackerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof( Int32 ), typeof( Int32 ), typeof( Int32 ) }, null );

            if ( meth == null ) {
              throw new Exception( "Cannot find packer method! - " + unpackerMethod );
            }

            generator.Emit( OpCodes.Ldarg_0 );                // this (ie the object this method is being called on)
            generator.Emit( OpCodes.Ldarg_1 );                // put the first arg onto the stack (which is this unpacker object)

            generator.Emit( OpCodes.Ldc_I4, size.sign );
            generator.Emit( OpCodes.Ldc_I4, size.exponent );
            generator.Emit( OpCodes.Ldc_I4, size.bits );

            generator.Emit( OpCodes.Call, meth );             // this instance, Int32 sign, Int32 exponent, Int32 mantissa
            generator.Emit( OpCodes.Stfld, field );           // set the field to the return value
            return;
          }
        }

        /// <summary>
        /// Copies each named SizeAttribute field from the compile-time attribute into the local
        /// size object, so the emitted code bakes in constant widths.
        /// </summary>
        public static void MakeTableColumnSizeInitialiser( ILGenerator generator, LocalBuilder sizeVar, SizeAttribute size, string[] sizeFields = null ) {
          // Null means only "bits" is copied; sign and exponent stay as whatever the local already
          // holds.
          if ( sizeFields == null )
            sizeFields = defaultSizeFields; // initialise only size bits - this for most tables except Event

          foreach ( string f in sizeFields ) {
            FieldInfo sizeField = typeof( SizeAttribute ).GetField( f );

            generator.Emit( OpCodes.Ldloc, sizeVar );                           // cSize
            // The value is read now, while assembling, and emitted as a constant; the cast throws
            // if a named field is not an int.
            generator.Emit( OpCodes.Ldc_I4, (int)sizeField.GetValue( size ) );  // cSize size
            generator.Emit( OpCodes.Stfld, sizeField );                         // cSize.bits = size
          }
        }

        // Makes referred IDs initialiser. We call this method for every table field which has an [Refer] attribute
        public static void MakeIDPatcherInitialiser(Type tsType, ILGenerator generator, LocalBuilder cpVar, LocalBuilder sizeVar, ReferAttribute refer, FieldInfo field) {
          // Points the column patcher at the referred table's id array and count, then sizes the
          // column to just fit that count.
          FieldInfo ridsField = typeof( ColumnPatcher ).GetField( "referredIDs" );
          FieldInfo ridsCountField = typeof( ColumnPatcher ).GetField( "referredIDCount" );

          // With no TableSet the table is found as a field of the type passed in as argument 3;
          // otherwise it is read through a TableSet field on the ColumnPatcher itself.
          if ( refer.TableSet == null ) {
            // local Table which means that Active.ts functions must declare a variable with the same name

            FieldInfo tableField = tsType.GetField( refer.Table );

            if ( tableField == null )
              throw new Exception( field.Name + " invalid [Refer] to " + refer.Table );

            // now patch referred IDs field with table's ids field

            FieldInfo idsField = tableField.FieldType.GetField( "ids" );

            generator.Emit( OpCodes.Ldloc, cpVar );                       // put cp instance onto the stack
            generator.Emit( OpCodes.Ldarg_3 );                            // put ts instance onto the stack
            generator.Emit( OpCodes.Ldfld, tableField );                  // put ts.Table instance onto the stack
            generator.Emit( OpCodes.Ldfld, idsField );                    // put ts.Table.ids onto the stack
            generator.Emit( OpCodes.Stfld, ridsField );                   // assign ts.Table.ids to cp.referredIDs

            // now update referredIdCount

            FieldInfo countField = tableField.FieldType.GetField( "count" );

            generator.Emit( OpCodes.Ldloc, cpVar );                       // put cp instance onto the stack
            generator.Emit( OpCodes.Ldarg_3 );                            // put ts instance onto the stack
            generator.Emit( OpCodes.Ldfld, tableField );                  // put ts.Table instance onto the stack
            generator.Emit( OpCodes.Ldfld, countField );                  // put ts.Table.count onto the stack
            generator.Emit( OpCodes.Stfld, ridsCountField );              // assign ts.Table.count to cp.referredIDCount
          }
          else {
            // TableSet which means that *Archive.ts functions must declare a 'TableSet ts' variable

            FieldInfo setField = typeof( ColumnPatcher ).GetField( refer.TableSet );
            // setField is not null-checked, so an unknown TableSet name fails here with a null
            // reference rather than the [Refer] message.
            FieldInfo tableField = setField.FieldType.GetField( refer.Table );

            if ( tableField == null )
              throw new Exception( field.Name + " invalid [Refer] to " + refer.TableSet + "/" + refer.Table );

            // now patch referred IDs field with table's ids field

            FieldInfo idsField = tableField.FieldType.GetField( "ids" );

            // cp is loaded twice: once as the Stfld target and once to reach the table set.
            generator.Emit( OpCodes.Ldloc, cpVar );                         // put cp instance onto the stack
            generator.Emit( OpCodes.Ldloc, cpVar );                         // put cp instance onto the stack
            generator.Emit( OpCodes.Ldfld, setField );                      // put cp.TableSet instance onto the stack
            generator.Emit( OpCodes.Ldfld, tableField );                    // put cp.TableSet.Table instance onto the stack
            generator.Emit( OpCodes.Ldfld, idsField );                      // put cp.TableSet.Table.ids onto the stack
            generator.Emit( OpCodes.Stfld, ridsField );                     // assign cp.TableSet.Table.ids to cp.referredIDs

            // now update referredIdCount

            FieldInfo countField = tableField.FieldType.GetField( "count" );
            
            generator.Emit( OpCodes.Ldloc, cpVar );                         // put cp instance onto the stack
            generator.Emit( OpCodes.Ldloc, cpVar );                         // put cp instance onto the stack
            generator.Emit( OpCodes.Ldfld, setField );                      // put cp.TableSet instance onto the stack
            generator.Emit( OpCodes.Ldfld, tableField );                    // put cp.TableSet.Table instance onto the stack
            generator.Emit( OpCodes.Ldfld, countField );                    // put cp.TableSet.Table.count onto the stack
            generator.Emit( OpCodes.Stfld, ridsCountField );                // assign cp.TableSet.Table.count to cp.referredIDCount
          }

          // Now calculate required bits for IDs and update column patcher

          MethodInfo cbMethod = typeof( Utility ).GetMethod( "CalcUsedBits", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof( Int32 ) }, null );
          // The width is computed at run time from the count, so it tracks the referred table's
          // current row count rather than a fixed Size.
          FieldInfo sizeField = typeof( SizeAttribute ).GetField( "bits" );

          // The count must already be stored in cp before this runs, because it is read back from
          // cp.referredIDCount.
          generator.Emit( OpCodes.Ldloc, sizeVar );                       // put colSize instance onto the stack
          generator.Emit( OpCodes.Ldloc, cpVar );                         // put cp instance onto the stack
          generator.Emit( OpCodes.Ldfld, ridsCountField );                // put cp.referredIDCount onto the stack
          generator.Emit( OpCodes.Call, cbMethod );                       // call Utility.CalcUsedBits(count)
          generator.Emit( OpCodes.Stfld, sizeField );                     // update colSize.bits = CalcUsedBits(count)
        }

        // Generate diff code for a field of table's component with no read-time delta-compression
        public static void GenerateTableComponentFieldDiffNoDelta( ILGenerator generator, FieldInfo tableField, FieldInfo field, string packerMethod ) {
          // Only the one-argument overload is needed because this path always sends the full
          // current value.
          MethodInfo meth = typeof( ColumnPatcher ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { field.FieldType }, null );

          if ( meth == null )
            throw new Exception( "ColumnPatcher." + packerMethod + "(" + field.FieldType.Name + ") not found" );

          FieldInfo componentField = tableField.FieldType.GetField( "data" );
          // The component type is the table type's first generic argument; ldelema needs it to
          // address data[id] in place without copying the struct.
          Type componentType = tableField.FieldType.GetGenericArguments()[0];

          generator.Emit( OpCodes.Ldarg_0 );                                        // this (which is the ColumnPatcher we need to return)
          generator.Emit( OpCodes.Ldarg_3 );                                        // put 'ts' value onto the stack
          generator.Emit( OpCodes.Ldfld, componentField );                          // ts.data
          generator.Emit( OpCodes.Ldarg_S, (byte)4 );                               // id
          generator.Emit( OpCodes.Ldelema, componentType );                         // get address to data[id]
          generator.Emit( OpCodes.Ldfld, field );                                   // ts.data[id].componentfield

          generator.Emit( OpCodes.Call, meth );                                     // call componentField.Set/Pack(ac.curr.data[id].componentfield)
          generator.Emit( OpCodes.Ret );                                            // return
        }

        // Generate apply (aka unpack) code for a given field of table's component with no read-time delta-compression
        public static void GenerateTableComponentFieldApplyNoDelta( ILGenerator generator, FieldInfo tableField, FieldInfo field, string packerMethod ) {
          MethodInfo meth = typeof( ColumnPatcher ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null );

          if ( meth == null )
            throw new Exception( "ColumnPatcher." + packerMethod + "() not found" );

          FieldInfo componentField = tableField.FieldType.GetField( "data" );
          Type componentType = tableField.FieldType.GetGenericArguments()[0];

          // This label is defined but never marked or used.
          generator.DefineLabel();                                                  // prepare to define a new label (goto ret-1)

          generator.Emit( OpCodes.Ldarg_3 );                                        // put 'ts' value onto the stack
          generator.Emit( OpCodes.Ldfld, componentField );                          // ts.data
          generator.Emit( OpCodes.Ldarg_S, (byte)4 );                               // put 'id' onto the stack
          generator.Emit( OpCodes.Ldelema, componentType );                         // call ldelema with arg 'Component' = Table<Component>::ArgType; effectively gets address of data[id] entry
          generator.Emit( OpCodes.Ldarg_0 );                                        // this (which is the ColumnPatcher we need to return)
          generator.Emit( OpCodes.Call, meth );                                     // call ColumnPatcher.Set/Unpack()

          generator.Emit( OpCodes.Stfld, field );                                   // ts.data[id].componentfield (ie assign return of Set/Unpack() to field; may or may not be an assign op - primitives are assigned but arrays aren't)
          generator.Emit( OpCodes.Ret );                                            // return
        }

        // Generate diff code for a given field of table's component
        public static void GenerateTableComponentFieldDiff( ILGenerator generator, FieldInfo tableField, FieldInfo field, string packerMethod ) {
          GenerateTableComponentFieldDiff( generator, tableField, field.FieldType, field, packerMethod );
        }
        
        // Generate diff code for a given field of table's component
        public static void GenerateTableComponentFieldDiff( ILGenerator generator, FieldInfo tableField, Type fieldType, FieldInfo field, string packerMethod ) {
          // note that custom packer method might override this type anyway by specifying custom method arg type

          MethodInfo meth = typeof( ColumnPatcher ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { fieldType }, null );

          if ( meth == null )
            throw new Exception( "ColumnPatcher." + packerMethod + "(" + fieldType.Name + ") not found" );

          // The two-argument overload receives the previous value first, then the current one, as
          // pushed below.
          MethodInfo diffmeth = typeof( ColumnPatcher ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { fieldType, fieldType }, null );

          if ( diffmeth == null )
            throw new Exception( "ColumnPatcher." + packerMethod + "(" + fieldType.Name + "," + fieldType.Name + ") not found" );


          FieldInfo componentField = tableField.FieldType.GetField( "data" );
          Type componentType = tableField.FieldType.GetGenericArguments()[0];

          Label lbl = generator.DefineLabel();                                      // prepare to define a new label (goto ret-1)

          // First, write snapshot
          // if ColumnPatcher.previousSnapshot == -1: pS is either absent or this is a NOT delta-compressed schema
          generator.Emit( OpCodes.Ldarg_0 );                                        // this (which is the ColumnPatcher we need to return)
          // Argument 2 is the previous snapshot index; -1 means there is no earlier snapshot to
          // diff against, so the full value is sent.
          generator.Emit( OpCodes.Ldarg_2 );                                        // ColumnPatcher.previousSnapshot
          generator.Emit( OpCodes.Ldc_I4_M1 );                                      // -1
          // Bne_Un_S takes a short branch; the full-value block between here and the label must
          // stay under 128 bytes of IL.
          generator.Emit( OpCodes.Bne_Un_S, lbl );                                  // branch if not equal to ret-1

          // Then there is no delta-compression so pack the current value straight away

          generator.Emit( OpCodes.Ldarg_3 );                                        // put 'ts' value onto the stack
          generator.Emit( OpCodes.Ldfld, componentField );                          // ts.data
          generator.Emit( OpCodes.Ldarg_S, (byte)4 );                               // put 'id' onto the stack
          generator.Emit( OpCodes.Ldelema, componentType );                         // call ldelema with arg 'Component' = Table<Component>::ArgType; effectively gets address of data[id] entry
          generator.Emit( OpCodes.Ldfld, field );                                   // ts.data[id].componentfield

          generator.Emit( OpCodes.Call, meth );                                     // call componentField.Set/Pack(ac.curr.data[id].componentfield)
          generator.Emit( OpCodes.Ret );                                            // return

          // ret-1

          generator.MarkLabel( lbl );                                                // pS > -1, ie ret-1 label
          // Argument 1 is the previous table; its row is indexed by the snapshot value in argument
          // 2, not by id.
          generator.Emit( OpCodes.Ldarg_1 );                                        // put previous table onto the stack
          generator.Emit( OpCodes.Ldfld, componentField );                          // local field (ac.prev.data[id].componentfield)
          generator.Emit( OpCodes.Ldarg_2 );
          generator.Emit( OpCodes.Ldelema, componentType );
          generator.Emit( OpCodes.Ldfld, field );
          generator.Emit( OpCodes.Ldarg_3 );                                        // put 'ts' value onto the stack
          generator.Emit( OpCodes.Ldfld, componentField );                          // ts.data
          generator.Emit( OpCodes.Ldarg_S, (byte)4 );                               // put 'id' onto the stack
          generator.Emit( OpCodes.Ldelema, componentType );                         // call ldelema with arg 'Component' = Table<Component>::ArgType; effectively gets address of data[id] entry
          generator.Emit( OpCodes.Ldfld, field );                                   // ts.data[id].componentfield

          generator.Emit( OpCodes.Call, diffmeth );                                 // call componentField.Diff(curr, prev)
          generator.Emit( OpCodes.Ret );                                            // return
        }

        // Generate apply (aka unpack) code for a given field of table's component
        public static void GenerateTableComponentFieldApply(ILGenerator generator, FieldInfo tableField, FieldInfo field, string packerMethod) {
          GenerateTableComponentFieldApply( generator, tableField, field.FieldType, field, packerMethod );
        }

        // Generate apply (aka unpack) code for a given field of table's component
        public static void GenerateTableComponentFieldApply( ILGenerator generator, FieldInfo tableField, Type fieldType, FieldInfo field, string packerMethod ) {
          MethodInfo meth = typeof( ColumnPatcher ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null );

          if ( meth == null )
            throw new Exception( "ColumnPatcher." + packerMethod + "() not found" );

          // find override for this fieldType
          MethodInfo diffmeth = typeof( ColumnPatcher ).GetMethod( packerMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { fieldType }, null );

          if ( diffmeth == null )
            throw new Exception( "ColumnPatcher." + packerMethod + "(" + fieldType.Name + ") not found" );

          FieldInfo componentField = tableField.FieldType.GetField( "data" );
          Type componentType = tableField.FieldType.GetGenericArguments()[0];

          Label lbl = generator.DefineLabel();                                      // prepare to define a new label (goto ret-1)

          // always 1 of 2 paths below where 'curr' column points to 'new' data

          // if pS == -1: pS is either absent or this is a NOT delta-compressed schema
          generator.Emit( OpCodes.Ldarg_3 );                                        // put 'ts' value onto the stack
          generator.Emit( OpCodes.Ldfld, componentField );                          // ts.data
          generator.Emit( OpCodes.Ldarg_S, (byte)4 );                               // put 'id' onto the stack
          generator.Emit( OpCodes.Ldelema, componentType );                         // call ldelema with arg 'Component' = Table<Component>::ArgType; effectively gets address of data[id] entry

          // will goto ret-1

          generator.Emit( OpCodes.Ldarg_0 );                                        // this (which is the ColumnPatcher we need to return)
          generator.Emit( OpCodes.Ldarg_2 );                                        // ColumnPatcher.previousSnapshot
          generator.Emit( OpCodes.Ldc_I4_M1 );                                      // -1
          generator.Emit( OpCodes.Bne_Un_S, lbl );                                  // branch if not equal to ret-1

          // Full-value path: the returned value is stored into the current row.
          generator.Emit( OpCodes.Call, meth );                                     // call ColumnPatcher.Set/Unpack()
          generator.Emit( OpCodes.Stfld, field );                                   // ts.data[id].componentfield (ie assign return of Set/Unpack() to field; may or may not be an assign op - primitives are assigned but arrays aren't)
          generator.Emit( OpCodes.Ret );                                            // return

          generator.MarkLabel( lbl );                                                // pS > -1, ie ret-1 label
          // Delta path: the previous row's field is passed so the patcher can rebuild the new
          // value from the stored delta.
          generator.Emit( OpCodes.Ldarg_1 );                                        // put previous table onto the stack
          generator.Emit( OpCodes.Ldfld, componentField );                          // local field (ac.prev.data[id].componentfield)
          generator.Emit( OpCodes.Ldarg_2 );
          generator.Emit( OpCodes.Ldelema, componentType );
          generator.Emit( OpCodes.Ldfld, field );

          generator.Emit( OpCodes.Call, diffmeth );                                 // call ColumnPatcher diff override with the previous value
          generator.Emit( OpCodes.Stfld, field );                                   // local field
          generator.Emit( OpCodes.Ret );                                            // return
        }
  }
}

/*
 * Supports resumable downloads with three pieces: a function object that reads a resource's ETag
 * by sending an HTTP HEAD request, a three-case request kind (FULL, PARTIAL with a string and a
 * long, NO_REQUEST) with structural equality, hashing and ordering, and local file-system helpers
 * that delete a directory and read a file's size. The ETag request and the directory delete do not
 * let exceptions escape. They return an F# Choice whose first case is the result and whose second
 * case is a ChoiceMessage: either an Action naming the failure or an Except holding the exception
 * and a label. The ETag function reads url and appstate from its enclosing instance.
 */
using Addon.Common;
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Guid = System.Guid;
using Microsoft.FSharp.Core;
using FSharpOption_string = Microsoft.FSharp.Core.FSharpOption<string>;
using FSharpMap = Microsoft.FSharp.Collections.FSharpMap<string, string>;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Environment = System.Environment;

namespace Addon.Common{ 
    /// <summary>
    ///     A collection of utility methods.
    /// </summary>
    public static partial class UtilitiesV1
    {
        internal sealed partial class EtagHeadRequest : FSharpFunc<Unit, FSharpChoice<string,Utilities.ChoiceMessage>>{
            /// <summary>
            /// The unit argument is ignored. Every call sends a new HEAD request to url. A
            /// non-empty ETag header comes back as Choice1Of2. A missing or empty header becomes an
            /// Action with FailureRetrieveEtag, the url and no map. Any exception, such as a
            /// malformed url, a network error or the WebException that GetResponse raises for an
            /// error status, becomes an Except labelled "EtagRequest".
            /// </summary>
            public override FSharpChoice<string,Utilities.ChoiceMessage> Invoke(Unit arg) {

                try{
                    var webRequest = (HttpWebRequest)WebRequest.Create(url);
                    // OptionModule.Iterate runs the applier only when CreateWebProxyV1 returns
                    // Some. With None, the request keeps its default proxy behaviour.
                    OptionModule.Iterate<WebProxy>(new WebRequestProxyApplier(webRequest), CreateWebProxyV1(appstate));
                    webRequest.UserAgent = "MelvaTo Addon";
                    // HEAD asks for the response headers only, so no body is transferred. The ETag
                    // is then read from those headers.
                    webRequest.Method = "HEAD";
                    WebResponse webResponse = webRequest.GetResponse();
                    var eTag = webResponse.Headers["ETag"];
                    // The response is closed before the tag is checked so its connection is
                    // released on every path. If GetResponse throws on a non-success status, the
                    // response that the WebException carries is closed in the catch.
                    webResponse.Close();
                    // The WebHeaderCollection indexer gives null for an absent header, so this one
                    // test covers both an absent header and an empty value.
                    if (string.IsNullOrEmpty(eTag)) {
                        return FSharpChoice<string,Utilities.ChoiceMessage>.NewChoice2Of2(
                            Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings,FSharpOption_string,FSharpOption<FSharpMap>>(
                                Utilities.AddonActionStrings.FailureRetrieveEtag,
                                FSharpOption_string.Some(url),
                                FSharpOption<FSharpMap>.None)));
                    }
                    return FSharpChoice<string,Utilities.ChoiceMessage>.NewChoice1Of2(eTag);
                }
                catch(Exception e){
                    (e as WebException)?.Response?.Close();
                    return FSharpChoice<string,Utilities.ChoiceMessage>.NewChoice2Of2(
                        Utilities.ChoiceMessage.NewExcept(new Tuple<Exception,string>(e, "EtagRequest")));
                }
            }
        }

        #region DownloadResumeHelper

        /// <summary>
        /// A union with three cases, tagged FULL = 0, PARTIAL = 1 and NO_REQUEST = 2. Callers get
        /// values through FULL, NewPARTIAL and NO_REQUEST, and test the case with the Is properties
        /// or Tag. The constructor is internal, so the cases can only be subclassed inside this
        /// assembly.
        /// </summary>
        [Serializable]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [CompilationMapping(SourceConstructFlags.SumType)]
	    public abstract class REQUEST_TYPE: IEquatable<REQUEST_TYPE>, System.Collections.IStructuralEquatable, IComparable<REQUEST_TYPE>, IComparable, System.Collections.IStructuralComparable{
	      /// <summary>
	      /// FULL always returns this one instance instead of allocating a new one. NO_REQUEST
	      /// works the same way through _unique_NO_REQUEST.
	      /// </summary>
	      [DebuggerBrowsable(DebuggerBrowsableState.Never),SpecialName] 
          internal static readonly REQUEST_TYPE _unique_FULL = new _FULL();

	      [DebuggerNonUserCode]
	      internal REQUEST_TYPE(){
	      }

	      [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
	      public static REQUEST_TYPE FULL{
	        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
	        get{
	          return _unique_FULL;
	        }
	      }

	      [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
	      public bool IsFULL{
	        [DebuggerNonUserCode]
	        get{
	          return this is _FULL;
	        }
	      }

          [SpecialName]
	      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
	      public static REQUEST_TYPE NewPARTIAL(string item1, long item2){
	        return new PARTIAL(item1, item2);
	      }

	      [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
	      public bool IsPARTIAL{
	        [DebuggerNonUserCode]
	        get{
	          return this is PARTIAL;
	        }
	      }

          [DebuggerBrowsable(DebuggerBrowsableState.Never)][SpecialName] 
          internal static readonly REQUEST_TYPE _unique_NO_REQUEST = new _NO_REQUEST();
	      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
	      public static REQUEST_TYPE NO_REQUEST
	      {
	          [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
	          get{
	              return REQUEST_TYPE._unique_NO_REQUEST;
              }
	      }

	      [DebuggerNonUserCode, DebuggerBrowsable(DebuggerBrowsableState.Never)]
	      public bool IsNO_REQUEST
	      {
	          [DebuggerNonUserCode]
	          get{
	              return this is _NO_REQUEST;
              }
	      }

	      [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
	      public int Tag{
	        [DebuggerNonUserCode]
	        get{
	          // NO_REQUEST is tested first, then PARTIAL. Anything that is neither gives 0, the
	          // FULL tag. The Equals, GetHashCode and CompareTo methods below repeat this same
	          // nested test inline.
	          return this is _NO_REQUEST ? 2 : (this is PARTIAL ? 1 : 0);
	        }
	      }

	      [DebuggerNonUserCode, SpecialName]
	      internal object __DebugDisplay(){
	        // %A is F# structured formatting. This debugger display uses the "%+0.8A" format, and
	        // ToString uses "%+A".
	        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<REQUEST_TYPE, string>>(new PrintfFormat<FSharpFunc<REQUEST_TYPE, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
	      }

	      public override string ToString(){
	        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<REQUEST_TYPE, string>>(new PrintfFormat<FSharpFunc<REQUEST_TYPE, string>, Unit, string, string, REQUEST_TYPE>("%+A")).Invoke(this);
	      }

	      /// <summary>
	      /// Delegates to the comparer overload. That overload never reads its comparer, so the
	      /// hash is the same whichever comparer is passed.
	      /// </summary>
	      public sealed override int GetHashCode(){
	        return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
	      }

	      /// <summary>
	      /// The comparer argument is not used. An obj that is not a REQUEST_TYPE gives false. The
	      /// two values are equal only when both are in the same case. For PARTIAL, item1 must also
	      /// match by string.Equals (ordinal, case-sensitive, two nulls equal) and item2 by value.
	      /// Example: NewPARTIAL("a", 5) equals NewPARTIAL("a", 5) but not NewPARTIAL("a", 6) or
	      /// NewPARTIAL("A", 5).
	      /// </summary>
	      public bool Equals(object obj, System.Collections.IEqualityComparer comp){
	        if(this == null){
	          return obj == null;
	        	}
	        REQUEST_TYPE other = obj as REQUEST_TYPE;
	        if(other == null){
	          return false;
	        	}
	        switch (!(this is _NO_REQUEST) ? (!(this is PARTIAL) ? 0 : 1) : 2){
	          case 0:
	            switch (!(other is _NO_REQUEST) ? (!(other is PARTIAL) ? 0 : 1) : 2){
	              case 0:
	                return true;
	              default:
	                return false;
	            	}
	          case 1:
	            switch (!(other is _NO_REQUEST) ? (!(other is PARTIAL) ? 0 : 1) : 2){
	              case 1:
	                PARTIAL partial1 = (PARTIAL) this;
	                PARTIAL partial2 = (PARTIAL) other;
	                if (string.Equals(partial1.item1, partial2.item1))
	                {
	                    return partial1.item2 == partial2.item2;
	                }
	                return false;
	              default:
	                return false;
	            	}
	          default:
	            switch (!(other is _NO_REQUEST) ? (!(other is PARTIAL) ? 0 : 1) : 2){
	              case 2:
	                return true;
	              default:
	                return false;
	          }
	        }
	      }

	      /// <summary>
	      /// Applies the same case-by-case rules as the comparer overload above. A null argument
	      /// gives false.
	      /// </summary>
	      public bool Equals(REQUEST_TYPE obj){
	        if(this == null){
	          return obj == null;
	        	}
	        if(obj == null){
	          return false;
	        	}
	        switch (!(this is _NO_REQUEST) ? (!(this is PARTIAL) ? 0 : 1) : 2){
	          case 0:
	            switch (!(obj is _NO_REQUEST) ? (!(obj is PARTIAL) ? 0 : 1) : 2){
	              case 0:
	                return true;
	              default:
	                return false;
	            	}
	          case 1:
	            switch (!(obj is _NO_REQUEST) ? (!(obj is PARTIAL) ? 0 : 1) : 2){
	              case 1:
	                PARTIAL partial1 = (PARTIAL) this;
	                PARTIAL partial2 = (PARTIAL) obj;
	                if (string.Equals(partial1.item1, partial2.item1))
	                {
	                    return partial1.item2 == partial2.item2;
	                }
	                return false;
	              default:
	                return false;
	            	}
	          default:
	            switch (!(obj is _NO_REQUEST) ? (!(obj is PARTIAL) ? 0 : 1) : 2){
	              case 2:
	                return true;
	              default:
	                return false;
	          }
	        }
	      }

	      /// <summary>
	      /// Sealed together with GetHashCode, so dictionaries and sets always use this equality.
	      /// An argument that is null or of another type gives false.
	      /// </summary>
	      public sealed override bool Equals(object obj){
	        var other = obj as REQUEST_TYPE;
	        if(other != null){
	          return this.Equals(other);
	        	}
	        return false;
	      }

	      /// <summary>
	      /// FULL hashes to 0 and NO_REQUEST to 2. PARTIAL mixes item2 first and then item1, a null
	      /// item1 counting as 0. Values that are Equals read the same fields, so they get the same
	      /// hash.
	      /// </summary>
	      public int GetHashCode(System.Collections.IEqualityComparer comp){
	        if(this == null){
	          return 0;
	        	}
	        switch (!(this is _NO_REQUEST) ? (!(this is PARTIAL) ? 0 : 1) : 2){
	          case 0:
	            return 0;
	          case 1:
	            PARTIAL partial1 = (PARTIAL) this;
	            int hash = 1;
	            // The XOR folds item2's high and low 32 bits together. Example: item2 =
	            // 0x1_0000_0002 gives 2 ^ 1 = 3. With hash = 1, the shifts add 64 + 0, so the sum
	            // before the constant is 67.
	            hash = -1640531527 + (((int) partial1.item2 ^ (int) (partial1.item2 >> 32)) + ((hash << 6) + (hash >> 2)));
	            hash = -1640531527 + ((partial1.item1 != null ? partial1.item1.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
	            return hash;
	          default:
	            return 2;
	        }
	      }

	      /// <summary>
	      /// Values in different cases are ordered by tag, FULL &lt; PARTIAL &lt; NO_REQUEST, and
	      /// the result is the tag difference. For example, FULL compared with NO_REQUEST gives -2,
	      /// and NO_REQUEST compared with PARTIAL gives 1. A null argument gives 1.
	      /// </summary>
	      public int CompareTo(REQUEST_TYPE obj){
	        if(this == null){
	          return !(obj == null) ? -1 : 0;
	        	}
	        if(obj == null){
	          return 1;
	        	}
	        switch (!(this is _NO_REQUEST) ? (!(this is PARTIAL) ? 0 : 1) : 2){
	          case 0:
	            switch (!(obj is _NO_REQUEST) ? (!(obj is PARTIAL) ? 0 : 1) : 2){
	              case 0:
	                return 0;
	              default:
	                return 0 - obj.Tag;
	            	}
	          case 1:
	            switch (!(obj is _NO_REQUEST) ? (!(obj is PARTIAL) ? 0 : 1) : 2){
	              case 1:
	                PARTIAL partial1 = (PARTIAL) this;
	                PARTIAL partial2 = (PARTIAL) obj;
	                // CompareOrdinal compares UTF-16 code units, so "B" sorts before "a" and null
	                // sorts before any string. Its raw value is returned as is, so the result can
	                // be any negative or positive number, not only -1 or 1.
	                var item1Comparison = System.String.CompareOrdinal(partial1.item1, partial2.item1);
	                if (item1Comparison < 0)
	                {
	                    return item1Comparison;
	                }
	                if (item1Comparison > 0)
	                {
	                    return item1Comparison;
	                }
	                // This is reached only when item1 ties. item2 then decides as a plain number,
	                // so ("a", 3) sorts before ("a", 10).
	                var thisItem2 = partial1.item2;
	                var otherItem2 = partial2.item2;
	                if (thisItem2 < otherItem2)
	                {
	                    return -1;
	                }
	                return thisItem2 > otherItem2 ? 1 : 0;
	              default:
	                return 1 - obj.Tag;
	            	}
	          default:
	            switch (!(obj is _NO_REQUEST) ? (!(obj is PARTIAL) ? 0 : 1) : 2){
	              case 2:
	                return 0;
	              default:
	                return 2 - obj.Tag;
	            }
	        }
	      }

	      /// <summary>
	      /// The cast throws InvalidCastException when obj is not a REQUEST_TYPE. A null obj casts
	      /// to null and gives 1.
	      /// </summary>
	      public int CompareTo(object obj){
	        return this.CompareTo((REQUEST_TYPE) obj);
	      }

	      /// <summary>
	      /// The comparer is not used. The ordering is the same as the typed CompareTo: tag
	      /// difference first, then ordinal item1, then item2.
	      /// </summary>
	      public int CompareTo(object obj, System.Collections.IComparer comp){
	        var other = (REQUEST_TYPE) obj;
	        if(this == null){
	          return !((REQUEST_TYPE) obj == null) ? -1 : 0;
	        	}
	        if((REQUEST_TYPE) obj == null){
	          return 1;
	        	}
	        switch (!(this is _NO_REQUEST) ? (!(this is PARTIAL) ? 0 : 1) : 2){
	          case 0:
	            switch (!(other is _NO_REQUEST) ? (!(other is PARTIAL) ? 0 : 1) : 2){
	              case 0:
	                return 0;
	              default:
	                return 0 - other.Tag;
	            	}
	          case 1:
	            switch (!(other is _NO_REQUEST) ? (!(other is PARTIAL) ? 0 : 1) : 2){
	              case 1:
	                PARTIAL partial1 = (PARTIAL) this;
	                PARTIAL partial2 = (PARTIAL) other;
	                int item1Comparison = string.CompareOrdinal(partial1.item1, partial2.item1);
	                if (item1Comparison < 0)
	                {
	                    return item1Comparison;
	                }
	                if (item1Comparison > 0)
	                {
	                    return item1Comparison;
	                }
	                var thisItem2 = partial1.item2;
	                var otherItem2 = partial2.item2;
	                if (thisItem2 < otherItem2)
	                {
	                    return -1;
	                }
	                return thisItem2 > otherItem2 ? 1 : 0;
	              default:
	                return 1 - other.Tag;
	            	}
	          default:
	            switch (!(other is _NO_REQUEST) ? (!(other is PARTIAL) ? 0 : 1) : 2){
	              case 2:
	                return 0;
	              default:
	                return 2 - other.Tag;
	          }
	        }
	      }

            [Serializable, DebuggerTypeProxy(typeof (FullRequestDebugView)), DebuggerDisplay("{__DebugDisplay(),nq}"), CompilerGenerated]
            internal class _FULL: REQUEST_TYPE{}

	      [Serializable, DebuggerTypeProxy(typeof (PartialRequestDebugView)), DebuggerDisplay("{__DebugDisplay(),nq}"), CompilerGenerated]
	      public class PARTIAL : REQUEST_TYPE{
	        [DebuggerBrowsable(DebuggerBrowsableState.Never), SpecialName]
	        internal readonly string item1;
	        [DebuggerBrowsable(DebuggerBrowsableState.Never), SpecialName]
	        internal readonly long item2;

	        [DebuggerNonUserCode]
	        internal PARTIAL(string item1, long item2){
	          this.item1 = item1;
	          this.item2 = item2;
	        }

	        [CompilationMapping(SourceConstructFlags.Field, 1, 0), DebuggerNonUserCode, SpecialName]
	        public string Item1{
	          [DebuggerNonUserCode]
	          get{
	            return this.item1;
	          }
	        }

	        [CompilationMapping(SourceConstructFlags.Field, 1, 1), DebuggerNonUserCode, SpecialName]
	        public long Item2{
	          [DebuggerNonUserCode]
	          get{
	            return this.item2;
	          }
	        }
	      }

	      [Serializable, DebuggerTypeProxy(typeof (NoRequestDebugView)), DebuggerDisplay("{__DebugDisplay(),nq}"), CompilerGenerated]
	      internal class _NO_REQUEST: REQUEST_TYPE{}

	      /// <summary>
	      /// The debugger shows this object in place of the case value. For FULL and NO_REQUEST it
	      /// exposes nothing browsable, since _obj is hidden.
	      /// </summary>
	      [CompilerGenerated, SpecialName]
	      internal class FullRequestDebugView{
	        [DebuggerBrowsable(DebuggerBrowsableState.Never), SpecialName]
	        internal _FULL _obj;

	        [DebuggerNonUserCode]
	        public FullRequestDebugView(_FULL obj){
	          this._obj = obj;
	        }
	      }

	      [CompilerGenerated, SpecialName]
	      internal class PartialRequestDebugView{
	        [DebuggerBrowsable(DebuggerBrowsableState.Never), SpecialName]
	        internal PARTIAL _obj;

	        [DebuggerNonUserCode]
	        public PartialRequestDebugView(PARTIAL obj){
	          this._obj = obj;
	        }

	        [CompilationMapping(SourceConstructFlags.Field, 1, 0), DebuggerNonUserCode, SpecialName]
	        public string Item1{
	          [DebuggerNonUserCode]
	          get{
	            return this._obj.item1;
	          }
	        }

	        [CompilationMapping(SourceConstructFlags.Field, 1, 1), DebuggerNonUserCode, SpecialName]
	        public long Item2{
	          [DebuggerNonUserCode]
	          get{
	            return this._obj.item2;
	          }
	        }
	      }

	      [CompilerGenerated, SpecialName]
	      internal class NoRequestDebugView{
	        [DebuggerBrowsable(DebuggerBrowsableState.Never), SpecialName]
	        internal _NO_REQUEST _obj;

	        [DebuggerNonUserCode]
	        public NoRequestDebugView(_NO_REQUEST obj){
	          this._obj = obj;
	        }
	      }
	    }
    
        /// <summary>
        /// The file operations of a resumable download, so ConditionalDownloadWithResumeHelperV1
        /// can be given another implementation. DefaultDownloadResumeHelper works on the local
        /// file system.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public interface IDownloadResumeHelper{
            /// <summary>
            /// Deletes dirPath with everything in it. A missing directory counts as success.
            /// </summary>
            FSharpChoice<Unit,Utilities.ChoiceMessage> TryDeleteDirectory(
                Guid guid,
                string dirPath,
                FSharpFunc<Utilities.AddonActionStrings,
                    FSharpFunc<FSharpOption_string,
                        FSharpFunc<FSharpOption<FSharpMap>,
                            FSharpFunc<Utilities.LogLevel,
                                Unit>>>>  logAndTrack);

            /// <summary>
            /// The size in bytes of the file at filePath, or None when there is no such file.
            /// </summary>
            FSharpOption<long> GetFileSize(string filePath);
        }

        [Serializable,CompilationMapping(SourceConstructFlags.ObjectType)]
        public partial class DefaultDownloadResumeHelper: IDownloadResumeHelper{
            /// <summary>
            /// Deletes recursively. It logs FileDelete "success" at Info, with the guid in the map,
            /// only when a directory was actually removed. A failure logs FileDelete "failure" at
            /// Error and returns an Except labelled "ConditionalDownloadWithResumeHelperV1".
            /// </summary>
            FSharpChoice<Unit,Utilities.ChoiceMessage>
             IDownloadResumeHelper.TryDeleteDirectory(
                Guid guid, 
                string dirPath,
                FSharpFunc<Utilities.AddonActionStrings,
                    FSharpFunc<FSharpOption_string,
                        FSharpFunc<FSharpOption<FSharpMap>,
                            FSharpFunc<Utilities.LogLevel,
                                Unit>>>>  logAndTrack){
                try{
                    if (Directory.Exists(dirPath)) {
                        Directory.Delete(dirPath,true);
                        // InvokeFast passes all four curried arguments to logAndTrack in one call
                        // instead of applying them one at a time.
                        FSharpFunc<Utilities.AddonActionStrings, FSharpOption_string>.InvokeFast(
                            logAndTrack,
                            Utilities.AddonActionStrings.FileDelete,
                            FSharpOption_string.Some("success"),
                            FSharpOption<FSharpMap>.Some( new FSharpMap(new[]{new Tuple<string,string>("guid", guid.ToString())}) ),
                            Utilities.LogLevel.Info
                        );
                    }
                    // F# represents the unit value as null, so this is Choice1Of2 of ().
                    return FSharpChoice<Unit,Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                catch(Exception e){
                    // The failure map carries only the exception message under "exception". The
                    // guid is not included on this path.
                    var failureMap = FSharpOption<FSharpMap>.Some( new FSharpMap(new[]{new Tuple<string,string>("exception", e.Message)}) );
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption_string>.InvokeFast(
                        logAndTrack,
                        Utilities.AddonActionStrings.FileDelete,
                        FSharpOption_string.Some("failure"),
                        failureMap,
                        Utilities.LogLevel.Error
                    
                    );
                    return FSharpChoice<Unit,Utilities.ChoiceMessage>.NewChoice2Of2(
                        Utilities.ChoiceMessage.NewExcept(new Tuple<Exception,string>(e, "ConditionalDownloadWithResumeHelperV1")));
                }

            }

            /// <summary>
            /// Returns Some length for an existing file, an empty one included, and None when the
            /// file does not exist.
            /// </summary>
            FSharpOption<long> IDownloadResumeHelper.GetFileSize(string filePath){
                // File.Exists gives false rather than throwing for a path that is a directory,
                // invalid or not accessible, so those cases also give None.
                if (File.Exists(filePath)) {
                    return FSharpOption<long>.Some(new FileInfo(filePath).Length);
                }
                // F# represents None as null, so callers should test it with the option helpers
                // rather than expecting an instance.
                return null;
            }
        }

        #endregion
    }
}

/*
 * Plain settable data classes for stored documents, filled by deserialization.
 */
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Model
{
    /// <summary>
    /// Describes a document by hash, storage location and metadata without its content.
    /// IsAvailable, UploadErrorMessage and StackTrace carry upload outcome.
    /// </summary>
    public class _DocumentLocator
    {
        public string Hash { get; set; }
        public string HashAlgorithm { get; set; }
        public string StorageUri { get; set; }
        public string OriginalName { get; set; }
        public string OriginalUrl { get; set; }
        public long Size { get; set; }
        public DateTime FirstUploadedDtm { get; set; }
        public string DocumentType { get; set; }
        public string ContentType { get; set; }
        public bool IsScrubbed { get; set; }
        public bool IsAvailable { get; set; }
        public string UploadErrorMessage { get; set; }
        public string StackTrace { get; set; }
        public List<_DocNote> Notes { get; set; }
    }

    /// <summary>
    /// Note text with the time it was added and who added it.
    /// </summary>
    public class _DocNote
    {
        public string Note { get; set; }
        public DateTime AddedTimestamp { get; set; }
        public string AddedBy { get; set; }
    }

    /// <summary>
    /// Carries a document's bytes inline as base64 text in Base64EncodedContent, plus the same
    /// identifying metadata as _DocumentLocator minus storage URI and availability fields.
    /// </summary>
    public class _Base64EncodedDocument
    {
        public string Id { get; set; }
        public string Hash { get; set; }
        public string HashAlgorithm { get; set; }
        public string OriginalName { get; set; }
        public string OriginalUrl { get; set; }
        public long Size { get; set; }
        public DateTime FirstUploadedDtm { get; set; }
        public string DocumentType { get; set; }
        public string ContentType { get; set; }
        public bool IsScrubbed { get; set; }
        public string Base64EncodedContent { get; set; }
        public List<_DocNote> Notes { get; set; }
    }

}

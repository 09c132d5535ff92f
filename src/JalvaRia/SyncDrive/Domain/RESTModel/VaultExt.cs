/*
 * Data classes that XmlSerializer maps to and from the vault's XML: playlist definitions, upload
 * content tokens and challenges, media versions and links, the folder and file tree with its
 * changes and custom attributes, and checksum lists with fragments. Each class is a set of public
 * read/write properties over private fields with no logic, so the attributes alone decide element
 * names, attribute-versus-element placement and namespaces. XmlRoot applies only when a type is
 * the top element of a document; nested members take their names from the property attributes
 * instead. Provider calls such as QueryContent, CreateFile and GetFolder hand back these types.
 */
using System;
using System.Xml.Serialization;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    #region Plalist lists
    /// <summary>
    /// Uses a playlist namespace that differs from the one on the other root types. A
    /// playlistDefinition root element in the main vault namespace therefore does not match this
    /// class, and XmlSerializer rejects it.
    /// </summary>
    [XmlRoot("playlistDefinition", Namespace="http://playlist.dv.jalvaria.com/ns/1.0")]
    public class VaultExtensionPlaylist
    {
        private string _uid;
        private string _name;
        private string _type;
        private string _mimeTypeRegex;
        private bool _expired;
        private DateTime _creationDate;

        [XmlElement]
        public string uid
        {
            get { return _uid; }
            set
            {
                _uid = value;
            }
        }

        [XmlElement]
        public string name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }

        [XmlElement]
        public string type
        {
            get { return _type; }
            set
            {
                _type = value;
            }
        }

        [XmlElement]
        public string mimeTypeRegex
        {
            // Kept as a plain string; nothing here compiles or validates the pattern.
            get { return _mimeTypeRegex; }
            set
            {
                _mimeTypeRegex = value;
            }
        }

        /// <summary>
        /// Read as xs:boolean, so only true, false, 1 or 0 parse; any other text makes
        /// deserialization throw.
        /// </summary>
        [XmlElement]
        public bool expired
        {
            get { return _expired; }
            set
            {
                _expired = value;
            }
        }

        /// <summary>
        /// Parsed as xs:dateTime; text in another format stops deserialization with an exception.
        /// </summary>
        [XmlElement]
        public DateTime creationDate
        {
            get { return _creationDate; }
            set
            {
                _creationDate = value;
            }
        }
    }

    [XmlRoot("playlistDefinitions", Namespace = "http://playlist.dv.jalvaria.com/ns/1.0")]
    public class VaultExtensionPlaylists
    {
        private VaultExtensionPlaylist[] _playlistDefinition;

        /// <summary>
        /// With no wrapper name, each playlistDefinition element sits directly under
        /// playlistDefinitions and becomes one array entry, in document order.
        /// </summary>
        [XmlElement]
        public VaultExtensionPlaylist[] playlistDefinition
        {
            get { return _playlistDefinition; }
            set
            {
                _playlistDefinition = value;
            }
        }
    }
    #endregion

    #region Chunk upload Challenge Response Objects
    /// <summary>
    /// Shares its element name and namespace with ContentToken, so the same content element can be
    /// read into either class; only this one also carries the chunk flag.
    /// </summary>
    [XmlRoot("content", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class Content
    {
        private string _token;
        private string _checksum;
        private long _size;
        private bool _chunk;

        /// <summary>
        /// The XML element is contentToken while the property is token, so code sees the value
        /// under the name token.
        /// </summary>
        [XmlElement( "contentToken")]
        public string token
        {
            get { return _token; }
            set
            {
                _token = value;
            }
        }

        [XmlElement]
        public string checksum
        {
            get { return _checksum; }
            set
            {
                _checksum = value;
            }
        }

        [XmlElement]
        public long size
        {
            get { return _size; }
            set
            {
                _size = value;
            }
        }

        [XmlElement]
        public bool chunk
        {
            get { return _chunk; }
            set
            {
                _chunk = value;
            }
        }
    }

    /// <summary>
    /// Every value of a challenge is an XML attribute on the contentChallenge element, not a child
    /// element.
    /// </summary>
    [XmlRoot("contentChallenge", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class Challenge
    {
        private string _checksum;
        private long _length;
        private long _offset;
        private string _token;

        [XmlAttribute]
        public string checksum
        {
            get { return _checksum; }
            set
            {
                _checksum = value;
            }
        }

        /// <summary>
        /// length and offset are 64-bit here, so values above 2,147,483,647 parse, unlike
        /// Fragment.length, which is an int.
        /// </summary>
        [XmlAttribute]
        public long length
        {
            get { return _length; }
            set
            {
                _length = value;
            }
        }

        [XmlAttribute]
        public long offset
        {
            get { return _offset; }
            set
            {
                _offset = value;
            }
        }

        [XmlAttribute]
        public string token
        {
            get { return _token; }
            set
            {
                _token = value;
            }
        }
    }

    /// <summary>
    /// Returned by ContentChallengeResponseRequest and QueryContent; one response may carry content
    /// entries, challenge entries or both.
    /// </summary>
    [XmlRoot("contents", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class Contents
    {
        private Content[] _content;
        private Challenge[] _challenge;

        /// <summary>
        /// The content and contentChallenge item elements appear directly under contents, and each
        /// element is collected into its own array by name.
        /// </summary>
        [XmlElement("content")]
        public Content[] content
        {
            get { return _content; }
            set
            {
                _content = value;
            }
        }

        [XmlElement("contentChallenge")]
        public Challenge[] challenge
        {
            get { return _challenge; }
            set
            {
                _challenge = value;
            }
        }
    }
    #endregion

    #region Get Content Queried by Checksum Response Objects
    [XmlRoot("versions", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class MediaVersions
    {
        private URLLink[] _link;
        private Version[] _version;
        /// <summary>
        /// link and version elements repeat directly under versions with no wrapper element.
        /// </summary>
        [XmlElement]
        public URLLink[] link
        {
            get { return _link; }
            set
            {
                _link = value;
            }
        }

        [XmlElement]
        public Version[] version
        {
            get { return _version; }
            set
            {
                _version = value;
            }
        }
    }

    /// <summary>
    /// Inside this namespace the name Version resolves to this class, ahead of System.Version
    /// brought in by the using directive.
    /// </summary>
    [XmlRoot("version", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class Version
    {
        private string _uid;
        private long _size;
        private bool _deleted;
        private string _creationDate;
        private string _type;

        [XmlElement]
        public string uid
        {
            get { return _uid; }
            set
            {
                _uid = value;
            }
        }

        [XmlElement]
        public long size
        {
            get { return _size; }
            set
            {
                _size = value;
            }
        }

        [XmlElement]
        public bool deleted
        {
            get { return _deleted; }
            set
            {
                _deleted = value;
            }
        }

        /// <summary>
        /// Kept as a string, unlike the DateTime creation fields elsewhere in this file, so any
        /// text is accepted and no date parsing happens here.
        /// </summary>
        [XmlElement]
        public string creationDate
        {
            get { return _creationDate; }
            set
            {
                _creationDate = value;
            }
        }

        [XmlElement]
        public string type
        {
            get { return _type; }
            set
            {
                _type = value;
            }
        }
    }

    [XmlRoot("link", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class URLLink
    {
        private string _href;
        private string _inSession;
        private string _rel;

        /// <summary>
        /// href is the link element's text content, while inSession and rel are attributes on the
        /// same element. inSession stays a string, so no boolean parsing is applied to it.
        /// </summary>
        [XmlText]
        public string href
        {
            get { return _href; }
            set
            {
                _href = value;
            }
        }

        [XmlAttribute( "inSession")]
        public string inSession
        {
            get { return _inSession; }
            set
            {
                _inSession = value;
            }
        }

        [XmlAttribute]
        public string rel
        {
            get { return _rel; }
            set
            {
                _rel = value;
            }
        }
    }
    #endregion

    #region Queries
    [XmlRoot("folder", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class VaultFolder
    {
        /// <summary>
        /// XmlSerializer maps public fields as well as properties, so Tag is handled like the
        /// properties, as an element named Tag.
        /// </summary>
        public object Tag;
        private string _name;
        private string _parentPath;
        private string _checksum;
        private long _size;
        private VaultFolder[] _folders;
        private Custom _filesystemWinName;
        private VaultFile[] _files;
        private Changes _changes;
        private DateTime _versionCreated;
        private bool _deleted;

        [XmlElement]
        public string name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }

        [XmlElement]
        public string parentPath
        {
            get { return _parentPath; }
            set
            {
                _parentPath = value;
            }
        }

        [XmlElement]
        public string checksum
        {
            get { return _checksum; }
            set
            {
                _checksum = value;
            }
        }

        [XmlElement]
        public long size
        {
            get { return _size; }
            set
            {
                _size = value;
            }
        }

        /// <summary>
        /// Child folder elements nest recursively as VaultFolder entries, which lets one response
        /// describe a whole subtree of folders and their files.
        /// </summary>
        [XmlElement( "folder")]
        public VaultFolder[] folders
        {
            get { return _folders; }
            set
            {
                _folders = value;
            }
        }

        /// <summary>
        /// Takes a single customAttribute element as one Custom, whereas VaultFile reads the same
        /// element name into an array.
        /// </summary>
        [XmlElement( "customAttribute")]
        public Custom filesystemWinName
        {
            get { return _filesystemWinName; }
            set
            {
                _filesystemWinName = value;
            }
        }

        [XmlElement( "file")]
        public VaultFile[] files
        {
            get { return _files; }
            set
            {
                _files = value;
            }
        }

        [XmlElement]
        public Changes changes
        {
            get { return _changes; }
            set
            {
                _changes = value;
            }
        }

        /// <summary>
        /// Parsed as xs:dateTime like the other DateTime members; malformed text makes
        /// deserialization throw.
        /// </summary>
        [XmlElement]
        public DateTime versionCreated
        {
            get { return _versionCreated; }
            set
            {
                _versionCreated = value;
            }
        }

        [XmlElement]
        public bool deleted
        {
            get { return _deleted; }
            set
            {
                _deleted = value;
            }
        }
    }

    /// <summary>
    /// Returned by CreateFile; its file elements sit directly under files with no wrapper element.
    /// </summary>
    [XmlRoot("files", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class FilesCollection
    {
        private VaultFile[] _files;

        [XmlElement( "file")]
        public VaultFile[] files
        {
            get { return _files; }
            set
            {
                _files = value;
            }
        }
    }

    [XmlRoot("file", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class VaultFile
    {
        private string _name;
        private string _parentPath;
        private string _checksum;
        private string _contentToken;
        private string _baseChecksum;
        private Custom[] _customAttributes;
        private long _size;
        private Changes _changes;
        private bool _customAttributesChanged;
        private bool _contentChanged;
        private string _contentType;
        private DateTime _versionCreated;
        private bool _deleted;
        private Link[] _links;

        [XmlElement]
        public string name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }

        [XmlElement]
        public string parentPath
        {
            get { return _parentPath; }
            set
            {
                _parentPath = value;
            }
        }

        /// <summary>
        /// checksum, contentToken and baseChecksum are three separate string elements; nothing in
        /// this class relates or checks one against another.
        /// </summary>
        [XmlElement]
        public string checksum
        {
            get { return _checksum; }
            set
            {
                _checksum = value;
            }
        }

        [XmlElement]
        public string contentToken
        {
            get { return _contentToken; }
            set
            {
                _contentToken = value;
            }
        }

        [XmlElement]
        public string baseChecksum
        {
            get { return _baseChecksum; }
            set
            {
                _baseChecksum = value;
            }
        }

        /// <summary>
        /// Each customAttribute element adds one Custom, which holds a name attribute and a text
        /// value.
        /// </summary>
        [XmlElement( "customAttribute")]
        public Custom[] customAttributes
        {
            get { return _customAttributes; }
            set
            {
                _customAttributes = value;
            }
        }

        [XmlElement]
        public long size
        {
            get { return _size; }
            set
            {
                _size = value;
            }
        }

        [XmlElement]
        public Changes changes
        {
            get { return _changes; }
            set
            {
                _changes = value;
            }
        }

        /// <summary>
        /// Both change flags are xs:boolean elements, so only true, false, 1 or 0 parse.
        /// </summary>
        [XmlElement]
        public bool customAttributesChanged
        {
            get { return _customAttributesChanged; }
            set
            {
                _customAttributesChanged = value;
            }
        }

        [XmlElement]
        public bool contentChanged
        {
            get { return _contentChanged; }
            set
            {
                _contentChanged = value;
            }
        }

        [XmlElement]
        public string contentType
        {
            get { return _contentType; }
            set
            {
                _contentType = value;
            }
        }

        [XmlElement]
        public DateTime versionCreated
        {
            get { return _versionCreated; }
            set
            {
                _versionCreated = value;
            }
        }

        [XmlElement]
        public bool deleted
        {
            get { return _deleted; }
            set
            {
                _deleted = value;
            }
        }

        /// <summary>
        /// Each link element directly under file becomes one entry, in document order.
        /// </summary>
        [XmlElement( "link")]
        public Link[] links
        {
            get { return _links; }
            set
            {
                _links = value;
            }
        }
    }

    /// <summary>
    /// Same XML shape as Content without chunk. Here the contentToken element matches the property
    /// name directly, while Content reaches it through a rename to token.
    /// </summary>
    [XmlRoot("content", Namespace="http://dv.jalvaria.com/ns/1.0")]
    public class ContentToken
    {
        private string _contentToken;
        private string _checksum;
        private long _size;

        [XmlElement]
        public string contentToken
        {
            get { return _contentToken; }
            set
            {
                _contentToken = value;
            }
        }

        [XmlElement]
        public string checksum
        {
            get { return _checksum; }
            set
            {
                _checksum = value;
            }
        }

        [XmlElement]
        public long size
        {
            get { return _size; }
            set
            {
                _size = value;
            }
        }
    }

    /// <summary>
    /// Unlike most root types here, its XmlRoot has no namespace, so as a top-level document it
    /// matches only a changes element in no namespace. As a member of VaultFolder or VaultFile, it
    /// is named by that member instead.
    /// </summary>
    [XmlRoot("changes")]
    public class Changes
    {
        private Change[] _change;

        /// <summary>
        /// Each change element repeats directly under changes.
        /// </summary>
        [XmlElement]
        public Change[] change
        {
            get { return _change; }
            set
            {
                _change = value;
            }
        }
    }

    [XmlRoot("change")]
    public class Change
    {
        private string _type;
        private Detail _detail;

        /// <summary>
        /// type is an attribute on change, while detail is a single child element.
        /// </summary>
        [XmlAttribute]
        public string type
        {
            get { return _type; }
            set
            {
                _type = value;
            }
        }

        /// <summary>
        /// When no detail element is present, the property is not set and stays null.
        /// </summary>
        [XmlElement]
        public Detail detail
        {
            get { return _detail; }
            set
            {
                _detail = value;
            }
        }
    }

    /// <summary>
    /// name is an attribute and value is the element's text. For example, a detail element with
    /// name set to x and text 5 gives name "x" and value "5".
    /// </summary>
    [XmlRoot("detail")]
    public class Detail
    {
        private string _name;
        private string _value;

        [XmlAttribute]
        public string name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }

        [XmlText]
        public string value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }
    }

    /// <summary>
    /// Same name-attribute and text shape as Detail, but in the vault namespace; VaultFolder and
    /// VaultFile reach it through customAttribute elements.
    /// </summary>
    [XmlRoot("customAttribute", Namespace="http://dv.jalvaria.com/ns/1.0" )]
    public class Custom
    {
        private string _name;
        private string _value;

        [XmlAttribute]
        public string name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }

        [XmlText]
        public string value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }
    }
    #endregion

    #region GetChecksums::Checksums
    [XmlRoot( "checksums", Namespace = "http://dv.jalvaria.com/ns/1.0")]
    public class Checksums
    {
        private Checksum[] _checksum;

        /// <summary>
        /// An XmlElement with no name takes the property name, so inside checksums each item is a
        /// checksum element. The name sum from Checksum's XmlRoot applies only when a Checksum is
        /// itself the document root.
        /// </summary>
        [XmlElement]
        public Checksum[] checksum
        {
            get { return _checksum; }
            set
            {
                _checksum = value;
            }
        }
    }

    [XmlRoot( ElementName = "sum", Namespace = "http://dv.jalvaria.com/ns/1.0")]
    public class Checksum
    {
        private string _value;
        private string _path;
        private string _mysum;
        private Fragment _fragment;

        /// <summary>
        /// value, path and mysum are all attributes on the same element; only fragment is a child
        /// element.
        /// </summary>
        [XmlAttribute()]
        public string value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }

        [XmlAttribute()]
        public string path
        {
            get { return _path; }
            set
            {
                _path = value;
            }
        }

        [XmlAttribute()]
        public string mysum
        {
            get { return _mysum; }
            set
            {
                _mysum = value;
            }
        }

        /// <summary>
        /// fragment is one optional child element; when it is absent the property stays null.
        /// </summary>
        [XmlElement( "fragment")]
        public Fragment fragment
        {
            get { return _fragment; }
            set
            {
                _fragment = value;
            }
        }
    }

    /// <summary>
    /// Has no XmlRoot of its own; inside a Checksum it is named fragment by that property's
    /// attribute, and its four values are attributes.
    /// </summary>
    public class Fragment
    {
        private string _nonce;
        private int _length;
        private long _offset;
        private string _checksum;
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string nonce
        {
            get { return _nonce; }
            set
            {
                _nonce = value;
            }
        }
        /// <summary>
        /// length is a 32-bit int while offset is a 64-bit long, so a length above 2,147,483,647
        /// fails to parse where the same number as an offset would not.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int length
        {
            get { return _length; }
            set
            {
                _length = value;
            }
        }
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long offset
        {
            get { return _offset; }
            set
            {
                _offset = value;
            }
        }
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string checksum
        {
            get { return _checksum; }
            set
            {
                _checksum = value;
            }
        }
    }
    #endregion
}

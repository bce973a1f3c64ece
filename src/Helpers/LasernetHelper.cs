/*
 * Writes a document as indented UTF-8 XML into a print-server input folder and a matching backup
 * folder, and builds translation maps that fill a document's text properties from database rows.
 * CreateLasernetDocument derives one file name and resolves the output and backup folders from the
 * input folder and the test flag. It serializes the document to both paths with a serializer
 * cached per header and body type, then logs the write. GetTranslatableDocument reflects a
 * document type's attributes into a tree of named sections and fields, and GetTranslations groups
 * database rows by document type, subtype, language and slash-separated section path.
 * TranslateDocument walks both trees together and sets each matching field property to its text.
 */
using System.Data;
using System.Data.SqlClient;
using System.Net.Mime;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using LanriNia.Models.Helpers.LasernetHelper;
using LanriNia.Models.Helpers.LasernetHelper.Attributes;
using LanriNia.Models.Helpers.LasernetHelper.Translations;

namespace LanriNia.Helpers;

public static class LasernetHelper
{
    /// <summary>
    /// Network share roots for output and backup. GetOutputPath and GetBackupOutputPath pick the
    /// Production fields unless testprint is set; when it is, the matching Test field is used
    /// instead.
    /// </summary>
    private static string ProductionBCOutputPath = @"\\printserver.example\Incoming\XMLInput\PROD";
    private static string ProductionBCBackupPath = @"\\fileserver.example\shared\IT\Backup\LasernetDocuments\BC\PROD";
    private static string ProductionWMSOutputPath = @"\\printserver.example\Incoming\WMS\PROD";
    private static string ProductionWMSBackupPath = @"\\fileserver.example\shared\IT\Backup\LasernetDocuments\WMS\PROD";
    
    private static string TestBCOutputPath = @"\\printserver.example\Incoming\XMLInput\TEST";
    private static string TestBCBackupPath = @"\\fileserver.example\shared\IT\Backup\LasernetDocuments\BC\TEST";
    private static string TestWMSOutputPath = @"\\printserver.example\Incoming\WMS\TEST";
    private static string TestWMSBackupPath = @"\\fileserver.example\shared\IT\Backup\LasernetDocuments\WMS\TEST";

    // XmlSerializer builds a new assembly for each instance made with extra types, so one is kept
    // for each set of header and body types.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, XmlSerializer> Serializers = new();
    
    /// <summary>
    /// Returns true only when both files are written and the log row is inserted. Any exception
    /// from naming, writing or logging is caught, its message is stored against identifier, and
    /// false is returned. An exception from the error-log insert itself still reaches the caller.
    /// </summary>
    public static bool CreateLasernetDocument(LasernetDocument document, LasernetInputFolder inputFolder, string identifier, bool testprint = false)
    {
        try
        {
            // One name serves both copies, so the output file and its backup carry the same
            // timestamp.
            string fileName = GetFilename(document, identifier);

            string outputFilePath = GetOutputPath(inputFolder, testprint);
            // GetOutputPath returns an empty string for an input folder other than BC or WMS, so
            // the path then becomes "\" followed by the file name.
            outputFilePath = outputFilePath + "\\" + fileName + ".xml";
            
            string backupOutputPath = GetBackupOutputPath(document, inputFolder, testprint);
            backupOutputPath = backupOutputPath + "\\" + fileName + ".xml";
            
            // The output copy is written before the backup. If the backup write throws, the output
            // file stays in place and no success row is logged.
            SerializeDocument(document, outputFilePath);
            SerializeDocument(document, backupOutputPath);
            
            // Runs only after both writes have succeeded.
            LogToDatabase(document, identifier, fileName, testprint);
            
            return true;
        }
        catch (Exception e)
        {
            LogToErrorDatabase(identifier, e.Message);
            return false;
        }
    }

    private static string GetFilename(LasernetDocument document, string identifier)
    {
        // The format "dd-MM-yyyy-HH hh.mm.ss" puts the hour in twice: once in 24-hour form and
        // once in 12-hour form. For example, 14:05:09 on 3 March 2026 gives
        // "03-03-2026-14 02.05.09". Two calls in the same second with the same type, subtype and
        // identifier get the same name.
        string timestamp = DateTime.Now.ToString("dd-MM-yyyy-HH hh.mm.ss", System.Globalization.CultureInfo.InvariantCulture);

        // The name is the type, then "_" and the subtype when it is non-empty, then "_" and the
        // identifier, then "_" and the timestamp. For example, type "Invoice", subtype "Copy" and
        // identifier "123" at the time shown above give "Invoice_Copy_123_03-03-2026-14 02.05.09".
        string filename = document.DocumentType;

        if (!string.IsNullOrEmpty(document.DocumentSubType))
            filename = filename + "_" + document.DocumentSubType;
        
        filename = filename + "_" + identifier;

        filename = filename  + "_" + timestamp;

        return filename;
    }

    /// <summary>
    /// Chooses the production folder for the input folder and replaces it with the test folder when
    /// testprint is set. Any other enum value leaves the empty string.
    /// </summary>
    private static string GetOutputPath(LasernetInputFolder inputFolder, bool testprint)
    {
        string basePath = "";
        
        switch (inputFolder) {
            case LasernetInputFolder.BC:
                basePath = ProductionBCOutputPath;
                if (testprint)
                    basePath = TestBCOutputPath;
                break;
            case LasernetInputFolder.WMS:
                basePath = ProductionWMSOutputPath;
                if (testprint)
                    basePath = TestWMSOutputPath;
                break;
        }
        
        return basePath;
    }
    
    /// <summary>
    /// Appends "\DocumentType", plus "\DocumentSubType" when the subtype is non-empty, to the
    /// production or test backup root. For example, type Invoice with subtype Copy gives
    /// root\Invoice\Copy. An unmatched input folder gives only the "\Invoice\Copy" part.
    /// </summary>
    private static string GetBackupOutputPath(LasernetDocument document, LasernetInputFolder inputFolder, bool testprint)
    {
        string distinctPath = "\\" + document.DocumentType;

        if (!string.IsNullOrEmpty(document.DocumentSubType))
            distinctPath = distinctPath  + "\\" + document.DocumentSubType;
        
        string basePath = "";
        
        switch (inputFolder) {
            case LasernetInputFolder.BC:
                basePath = ProductionBCBackupPath;
                if (testprint)
                    basePath = TestBCBackupPath;
                break;
            case LasernetInputFolder.WMS:
                basePath = ProductionWMSBackupPath;
                if (testprint)
                    basePath = TestWMSBackupPath;
                break;
        }

        basePath = basePath  + distinctPath;
        
        return basePath;
    }

    /// <summary>
    /// Writes an XML declaration, UTF-8 and indented output. A null Header throws here, and
    /// CreateLasernetDocument catches and logs that exception. The header's runtime type, and the
    /// body's when a body is present, are given to the serializer as extra types so it knows them.
    /// </summary>
    private static void SerializeDocument(LasernetDocument document, string path)
    {
        XmlWriterSettings settings = new XmlWriterSettings()
        {
            OmitXmlDeclaration = false,
            Encoding = System.Text.Encoding.UTF8,
            ConformanceLevel = ConformanceLevel.Document,
            CloseOutput = false,
            Indent = true
        };
        
        List<Type> types = new List<Type>();
        
        types.Add(document.Header.GetType());
    
        if (document.Body != null)
            types.Add(document.Body.GetType());
        
        // XmlWriter.Create replaces any file already at this path.
        using (XmlWriter writer = XmlWriter.Create(path, settings))
        {
            // The cache key joins the assembly-qualified type names with ";". A header-only
            // document keys on one name, while header plus body keys on "HeaderName;BodyName", so
            // the same header type with and without a body uses two separate serializers.
            XmlSerializer serializer = Serializers.GetOrAdd(string.Join(";", types.Select(type => type.AssemblyQualifiedName)), _ => new XmlSerializer(typeof(LasernetDocument), types.ToArray()));
        
            serializer.Serialize(writer, document);
        }   
    }

    /// <summary>
    /// Builds a section for each property that GetPropertiesByAttribute finds on a new instance of
    /// the type, including properties found inside collection element types. Each section holds its
    /// fields and, by recursion on the property's type, its nested sections. The name comes from
    /// the SectionName on the property type's attribute, or the property name when that is null.
    /// The type needs a public parameterless constructor, and two sections with the same name make
    /// Add throw.
    /// </summary>
    private static async Task<Dictionary<string, LasernetTranslatableDocumentSection>> GetTranslatableDocumentSections(Type translatableDocumentType)
    {
        List<PropertyInfo> validSectionProperties = new List<PropertyInfo>();
        
        GetPropertiesByAttribute<LasernetTranslatableDocumentSectionAttribute>(Activator.CreateInstance(translatableDocumentType), validSectionProperties, new HashSet<object>());
        
        Dictionary<string, LasernetTranslatableDocumentSection> translatableSections = new Dictionary<string, LasernetTranslatableDocumentSection>();

        foreach (PropertyInfo sectionProperty in validSectionProperties)
        {
            // The returned task is already complete, so this await never yields.
            Dictionary<string, LasernetTranslatableDocumentSectionField> sectionFields = await GetTranslatableDocumentFields(sectionProperty);
            
            LasernetTranslatableDocumentSectionAttribute sectionAttribute = sectionProperty.PropertyType.GetCustomAttribute<LasernetTranslatableDocumentSectionAttribute>();
            
            LasernetTranslatableDocumentSection translatableSection = new LasernetTranslatableDocumentSection(sectionAttribute.SectionName ?? sectionProperty.Name, sectionFields)
            {
                NestedSections = await GetTranslatableDocumentSections(sectionProperty.PropertyType),
                
                SectionPropertyReference = sectionProperty
            };
            
            translatableSections.Add(translatableSection.SectionName, translatableSection);
        }
        
        return translatableSections;
    }
    
    /// <summary>
    /// Lists the properties marked with the field attribute on a new instance of the section's
    /// property type. Each is keyed by the attribute's FieldName, or the property name when
    /// FieldName is null, and keeps a reference for later SetValue calls. A duplicate name throws
    /// on Add. The result is wrapped in an already completed task.
    /// </summary>
    private static Task<Dictionary<string, LasernetTranslatableDocumentSectionField>> GetTranslatableDocumentFields(PropertyInfo sectionProperty)
    {
        List<PropertyInfo> fieldProperties = new List<PropertyInfo>();
        
        GetPropertiesByAttribute<LasernetTranslatableDocumentFieldAttribute>(Activator.CreateInstance(sectionProperty.PropertyType), fieldProperties, new HashSet<object>());
        
        Dictionary<string, LasernetTranslatableDocumentSectionField> translatableFields = new Dictionary<string, LasernetTranslatableDocumentSectionField>();
        
        foreach (PropertyInfo fieldProperty in fieldProperties)
        {
            LasernetTranslatableDocumentFieldAttribute fieldAttribute = fieldProperty.GetCustomAttribute<LasernetTranslatableDocumentFieldAttribute>();
            
            string fieldName = fieldAttribute.FieldName ?? fieldProperty.Name;
            
            LasernetTranslatableDocumentSectionField translatableField = new LasernetTranslatableDocumentSectionField(fieldName)
            {
                FieldPropertyReference = fieldProperty  
            };
            
            translatableFields.Add(fieldName, translatableField);
        }
        
        return Task.FromResult(translatableFields);
    }

    /// <summary>
    /// Uses the first public property marked as the text property: its type is the root of the
    /// section tree, and the property is stored for TranslateDocument. The document name comes from
    /// the type's document attribute. A type with no marked property or no document attribute ends
    /// in a NullReferenceException.
    /// </summary>
    public static async Task<LasernetTranslatableDocument> GetTranslatableDocument(Type inputType)
    {
        // For an ordinary runtime type this is the type itself.
        Type actualType = inputType.UnderlyingSystemType;
        
        LasernetTranslatableDocumentAttribute? translatableDocumentAttribute = actualType.GetCustomAttribute<LasernetTranslatableDocumentAttribute>();
        
        Dictionary<string, LasernetTranslatableDocumentSection> sections = await GetTranslatableDocumentSections(actualType.GetProperties().FirstOrDefault(x => x.GetCustomAttribute<LasernetTranslatableDocumentTextPropertyAttribute>() != null).PropertyType);
        
        return new LasernetTranslatableDocument(translatableDocumentAttribute.DocumentName, sections)
        {
            TextPropertyReference = actualType.GetProperties().FirstOrDefault(x => x.GetCustomAttribute<LasernetTranslatableDocumentTextPropertyAttribute>() != null)
        };
    }

    /// <summary>
    /// Nests every translation row under the key "DocumentType_DocumentSubType", then the language
    /// code, then a list of top-level sections. Each row becomes one field, and duplicate rows are
    /// kept. The query runs synchronously, and the nested awaits never yield.
    /// </summary>
    public static async Task<Dictionary<string, LasernetTranslationList>> GetTranslations()
    {
        DataTable translationDataTable = SqlHelper.GetDataTableMsSql(
                     @"SELECT [DocumentType]
                                 ,[DocumentSubType]
                                 ,[LasernetLanguageCode]
                                 ,[Section]
                                 ,[Field]
                                 ,[Text]
                           FROM [MiraRix].[ShipmentDocument].[vFieldTexts]
                           ORDER BY [DocumentType], [DocumentSubType], [LanguageCode], [Section], [Field]",
                     ConnectionManager.GetDatahubConnection());
        
        IEnumerable<IGrouping<(string DocumentType, string DocumentSubType), DataRow>> groups = translationDataTable.AsEnumerable().GroupBy(row => (DocumentType: row.Field<string>("DocumentType"), DocumentSubType: row.Field<string>("DocumentSubType")));
        
        Dictionary<string, LasernetTranslationList> mappedTranslations = new Dictionary<string, LasernetTranslationList>();

        foreach (IGrouping<(string DocumentType, string DocumentSubType), DataRow> documentTypeGroup in groups)
        {
            LasernetTranslationList mappedTranslation = new LasernetTranslationList();

            string documentType = documentTypeGroup.Key.DocumentType;

            string documentSubType = documentTypeGroup.Key.DocumentSubType;

            // A null subtype concatenates as empty, so type "Invoice" with no subtype gives
            // "Invoice_".
            string key = documentType + "_" + documentSubType;
            
            IEnumerable<IGrouping<string, DataRow>> subLanguageGroups = documentTypeGroup.GroupBy(row => row.Field<string>("LasernetLanguageCode"));

            foreach (IGrouping<string, DataRow> subLanguageGroup in subLanguageGroups)
            {
                List<LasernetTranslatedSection> topLevelSections = new List<LasernetTranslatedSection>();
                
                string languageCode = subLanguageGroup.Key;
                
                IEnumerable<IGrouping<string, DataRow>> sectionGroups = subLanguageGroup.GroupBy(row => row.Field<string>("Section"));

                foreach (IGrouping<string, DataRow> sectionGroup in sectionGroups)
                {
                    // "Lines/Totals/Tax" splits into ["Lines","Totals","Tax"]. The first element
                    // is the top-level section, and the rest is the path passed to
                    // GetTranslatedSectionToMap.
                    string[] sectionIdentifiers = sectionGroup.Key.Split('/');
                    
                    // The groups are keyed by the full path string, so "Lines" and "Lines/Totals"
                    // arrive as separate groups. This lookup makes both share one Lines object
                    // instead of adding a second.
                    LasernetTranslatedSection? sectionToMap = topLevelSections.FirstOrDefault(x => x.SectionName == sectionIdentifiers[0]);

                    if (sectionToMap == null)
                    {
                        sectionToMap = new LasernetTranslatedSection();
                        
                        sectionToMap.SectionName = sectionIdentifiers[0];
                        
                        topLevelSections.Add(sectionToMap);
                    }

                    // The fields go to the top-level section, whether it was made here or earlier
                    // by a nested path, unless the path names a nested section.
                    LasernetTranslatedSection currentSectionToMap = sectionToMap;

                    if (sectionIdentifiers.Length > 1)
                    {
                        currentSectionToMap = await GetTranslatedSectionToMap(sectionToMap, sectionIdentifiers.Skip(1).ToArray());
                    }
                    
                    foreach (DataRow translationRow in sectionGroup)
                    {
                        string fieldName = translationRow.Field<string>("Field");
                        
                        string text = translationRow.Field<string>("Text");
                        
                        // No check is made for an existing field of the same name; each row
                        // appends a new field.
                        LasernetTranslatedSectionField? fieldToMap = new LasernetTranslatedSectionField();
                        
                        fieldToMap.FieldName = fieldName;
                        fieldToMap.Text = text;
                        
                        currentSectionToMap.Fields.Add(fieldToMap);
                    }
                }
                
                mappedTranslation.Sections.Add(languageCode, topLevelSections);
            }
            
            mappedTranslations.Add(key, mappedTranslation);
        }

        return mappedTranslations;
    }
    
    /// <summary>
    /// Walks one path element per call below translatedSection and returns the section at the last
    /// element, creating any section that is missing. For example, path ["Totals","Tax"] under
    /// Lines returns Lines→Totals→Tax and creates Totals and Tax on first use. The path must have
    /// at least one element.
    /// </summary>
    private static async Task<LasernetTranslatedSection> GetTranslatedSectionToMap(LasernetTranslatedSection translatedSection, params string[] sectionIdentifiers)
    {
        LasernetTranslatedSection? sectionToMap = translatedSection.NestedSections.FirstOrDefault(x => x.SectionName == sectionIdentifiers[0]);
       
        if (sectionToMap == null)
        {
            sectionToMap = new LasernetTranslatedSection();
            
            sectionToMap.SectionName = sectionIdentifiers[0];
            
            translatedSection.NestedSections.Add(sectionToMap);
        }

        if (sectionIdentifiers.Length == 1)
            return sectionToMap;
        
        return await GetTranslatedSectionToMap(sectionToMap, sectionIdentifiers.Skip(1).ToArray());
    }

    /// <summary>
    /// Gets the document's text property by name from the runtime type and creates it with its
    /// parameterless constructor when it is null and not a string. It then maps each translated
    /// top-level section whose name matches a definition section. Sections without a definition are
    /// ignored. The work runs synchronously, and the returned task is already complete.
    /// </summary>
    public static Task TranslateDocument(object document, LasernetTranslatableDocument translatableDocumentDefinition, List<LasernetTranslatedSection> sections)
    {
        PropertyInfo textPropertyReference = translatableDocumentDefinition.TextPropertyReference;
        
        object? textProperty = document.GetType().GetProperty(textPropertyReference.Name).GetValue(document);
        
        if (textProperty == null && textPropertyReference.PropertyType != typeof(string))
        {
            textProperty = Activator.CreateInstance(textPropertyReference.PropertyType);
            
            textPropertyReference.SetValue(document, textProperty);
        }
        
        // A null string-typed text property ends here with nothing translated.
        if (textProperty == null)
            return Task.CompletedTask;
        
        foreach (LasernetTranslatedSection section in sections)
        {
            if (translatableDocumentDefinition.Sections.TryGetValue(section.SectionName, out LasernetTranslatableDocumentSection translatableSection))
            {
                MapTranslatedSectionRecursive(textProperty, translatableSection, section);
            }
        }

        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Gets or creates the section object on parentObject and sets each field that has a definition
    /// to the translated text. It then recurses into nested sections present in both trees.
    /// Translated names with no definition are skipped. Field properties must accept a string, or
    /// SetValue throws.
    /// </summary>
    private static void MapTranslatedSectionRecursive(object parentObject, LasernetTranslatableDocumentSection translatableSection, LasernetTranslatedSection translatedSection)
    {
        object? objectProperty = translatableSection.SectionPropertyReference.GetValue(parentObject);

        if (objectProperty == null)
        {
            objectProperty = Activator.CreateInstance(translatableSection.SectionPropertyReference.PropertyType);
            
            translatableSection.SectionPropertyReference.SetValue(parentObject, objectProperty);
        }
        
        // Activator.CreateInstance returns null for a Nullable<T> type, and that case ends the
        // mapping here.
        if (objectProperty == null)
            return;

        if (translatedSection.Fields != null)
        {
            foreach (LasernetTranslatedSectionField translatedField in translatedSection.Fields)
            {
                if (translatableSection.Fields != null && translatableSection.Fields.TryGetValue(translatedField.FieldName, out LasernetTranslatableDocumentSectionField sectionField))
                {
                    sectionField.FieldPropertyReference.SetValue(objectProperty, translatedField.Text);
                }
            }
        }
        
        if (translatedSection.NestedSections != null && translatableSection.NestedSections != null)
        {
            foreach (LasernetTranslatedSection nestedSection in translatedSection.NestedSections)
            {
                if (translatableSection.NestedSections.TryGetValue(nestedSection.SectionName, out LasernetTranslatableDocumentSection nestedTranslatableSection))
                {
                    MapTranslatedSectionRecursive(objectProperty, nestedTranslatableSection, nestedSection);
                }
            }
        }
    }
    
    /// <summary>
    /// Scans the public instance properties of obj and appends each one that carries T. For
    /// non-collection properties it also appends each one whose type carries T, so a property that
    /// matches both ways is appended twice. A collection property other than string also recurses
    /// into a new instance of its first generic argument; for example, List&lt;Line&gt; scans a new
    /// Line. Matches from element types go into the same flat list. visitedObjects compares by the
    /// objects' Equals, and each recursion passes a freshly created instance.
    /// </summary>
    private static void GetPropertiesByAttribute<T>(
        object obj,
        List<PropertyInfo> properties,
        HashSet<object> visitedObjects) where T : Attribute
    {
        if (visitedObjects.Contains(obj))
        {
            return;
        }

        visitedObjects.Add(obj);

        foreach (var property in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (property.PropertyType.GetInterfaces().Contains(typeof(System.Collections.IEnumerable)) && property.PropertyType != typeof(string))
            {
                if (property.GetCustomAttribute<T>() != null)
                    properties.Add(property);
                
                GetPropertiesByAttribute<T>(Activator.CreateInstance(property.PropertyType.GetGenericArguments()[0]), properties, visitedObjects);
            }
            else
            {
                if (property.GetValue(obj) == null && property.PropertyType != typeof(string))
                {
                    Activator.CreateInstance(property.PropertyType);
                }
                
                if (property.GetCustomAttribute<T>() != null)
                    properties.Add(property);
                
                if (property.PropertyType.GetCustomAttribute<T>() != null)
                    properties.Add(property);
            }
        }
    }

    /// <summary>
    /// Inserts one row for each written document. A null identifier, type, subtype or file name is
    /// stored as an empty string. An exception from the insert reaches CreateLasernetDocument's
    /// catch block.
    /// </summary>
    private static void LogToDatabase(LasernetDocument report, string identifier, string filename, bool testprint)
    {
        string sql = @"INSERT INTO [ValsaTor].[consignment].[DocumentLog]
                                       ([Identifier]
                                       ,[DocumentType]
                                       ,[DocumentSubType]
                                       ,[Filename]
                                       ,[TestPrint])
                                       VALUES
                                       (@identifier
                                       ,@documentType
                                       ,@documentSubType
                                       ,@filename
                                       ,@testprint )";
        
        List<SqlParameter> parameters = new List<SqlParameter>();
                    
        parameters.Add(new SqlParameter("@identifier", (identifier ?? "")));
        parameters.Add(new SqlParameter("@documentType", (report.DocumentType ?? "")));
        parameters.Add(new SqlParameter("@documentSubType", (report.DocumentSubType ?? "")));
        parameters.Add(new SqlParameter("@filename", (filename ?? "")));
        parameters.Add(new SqlParameter("@testprint", (testprint)));
        
        SqlHelper.ExecuteNonQueryMsSql(sql, ConnectionManager.GetDatahubConnection(), parameters);
    }

    /// <summary>
    /// This runs inside CreateLasernetDocument's catch block, so an exception here propagates to
    /// that method's caller.
    /// </summary>
    private static void LogToErrorDatabase(string identifier, string errorMessage)
    {
        string sql = @"INSERT INTO [ValsaTor].[consignment].[DocumentErrorLog]
                                       ([Identifier]
                                       ,[ErrorMessage])
                                       VALUES
                                       (@identifier
                                       ,@errorMessage)";
        
        List<SqlParameter> parameters = new List<SqlParameter>();
                    
        parameters.Add(new SqlParameter("@identifier", (identifier ?? "")));
        parameters.Add(new SqlParameter("@errorMessage", (errorMessage ?? "")));
        
        SqlHelper.ExecuteNonQueryMsSql(sql, ConnectionManager.GetDatahubConnection(), parameters);
    }
    
}

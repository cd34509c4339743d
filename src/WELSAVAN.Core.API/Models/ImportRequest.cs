/*
 * File import request: a method with parameters, the uploaded form files and a ProcessFirstFile
 * flag. The constructor sets Parameters to an empty list and the flag to false, and FormFiles
 * starts null.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class ImportRequest
    {
        public ImportRequest()
        {
            Parameters = new List<Parameter>();
            ProcessFirstFile = false;
        }

        public string? Method { get; set; }

        public List<Parameter>? Parameters { get; set; }

        public List<IFormFile>? FormFiles { get; set; }

        public bool ProcessFirstFile { get; set; }
    }
}

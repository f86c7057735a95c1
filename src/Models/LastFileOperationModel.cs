/*
 * Pairs a file path with the date of an operation on it.
 */
using System;

namespace LantaDor.Models
{
    public class LastFileOperationModel
    {
        public string Path { set; get; }

        public DateTime OperationDate { set; get; }
    }
}

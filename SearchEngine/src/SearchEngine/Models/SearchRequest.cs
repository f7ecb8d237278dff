/*
 * Entity for one row of the Requests table: one logged query against one index, with its UTC time,
 * text, application name and user GUID.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SearchEngine.Models
{
public class SearchRequest
    {
        /// <summary>
        /// EF treats an int key as database-generated by default, so new rows are added with ID 0
        /// and receive the stored value after SaveChanges.
        /// </summary>
        [Key]
        [Column("ID")]
        public int ID { get; set; }

        [Column("CreatedAt")]
        public DateTime CreatedAt { get; set; }
       
        [Column("IndexName")]
        public string IndexName { get; set; }

        [Column("Query")]
        public string Query { get; set; }

        [Column("UserGUID")]
        public string UserGUID { get; set; }

        [Column("AppName")]
        public string AppName { get; set; }
    }
}

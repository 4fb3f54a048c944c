/*
 * Declares an Entity Framework Core migration class with an empty public parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Api.HotChocolate.Portal.Migrations
{
    /// <inheritdoc />
    public partial class AlignIndexNames : Migration
    {
        /// <summary>
        /// Construction only runs the base Migration constructor.
        /// </summary>
        public AlignIndexNames()
        {
        }
    }
}

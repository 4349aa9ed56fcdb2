/*
 * Holds the EF Core model snapshot that migrations compare against to work out the next schema
 * change. It covers seven entity types and their tables, with storage types TEXT, INTEGER and
 * REAL. Guids, strings and DateTimes map to TEXT, ints and bools to INTEGER, and floating values
 * to REAL. BuildModel first declares each entity's scalar columns, keys and indexes. Separate
 * later blocks for the same entities add relationships, owned types and delete behaviors, and the
 * last blocks add collection navigations. If an entity or property changes, the snapshot and a new
 * migration must change together, or the next migration will be computed from a stale model.
 */
#pragma warning disable 1591
using Microsoft.EntityFrameworkCore;

namespace Obratia.Stanza.Persistence.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Obratia.Stanza.Persistence.StanzaDbContext))]
    partial class StanzaDbContextModelSnapshot : global::Microsoft.EntityFrameworkCore.Infrastructure.ModelSnapshot
    {
        /// <summary>
        /// Entities are named by strings rather than CLR types, so this method keeps compiling even
        /// if those classes are renamed or removed.
        /// </summary>
        protected override void BuildModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core tooling version that produced this model.
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.2");

            modelBuilder.Entity("Obratia.Stanza.Persistence.Program", b =>
                {
                    // Guid keys are marked ValueGeneratedOnAdd, so EF fills in a value when an
                    // entity is added with the default Guid.
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexes the foreign key column; the relationship itself is configured
                    // further down, where Program is tied to Project.
                    b.HasIndex("ProjectId");

                    // A null schema argument keeps the table in the provider's default schema.
                    b.ToTable("Programs", (string)null);
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.Project", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // AssigneeId and StatusId are nullable, which lets the SetNull delete behavior
                    // configured below clear them.
                    b.Property<global::System.Guid?>("AssigneeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AvidMobId")
                        .HasColumnType("TEXT");

                    // DateTime values are stored in TEXT columns, so comparison and ordering
                    // happen on the stored text form.
                    b.Property<global::System.DateTime>("Created")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("DueDateTime")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<string>("SelectedTimecodeTrack")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("StatusId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("Updated")
                        .HasColumnType("TEXT");

                    b.Property<string>("UserDefinedTimecode")
                        .HasColumnType("TEXT");

                    b.Property<string>("VideoFile")
                        .HasColumnType("TEXT");

                    // A bool is held as an INTEGER column.
                    b.Property<bool>("VideoFileOpen")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AssigneeId");

                    b.HasIndex("StatusId");

                    b.ToTable("Projects", (string)null);
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.ProjectEvent", b =>
                {
                    // ProjectEvent uses an int key with ValueGeneratedOnAdd, so the database
                    // assigns the number on insert rather than EF.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The type and serialized columns are plain text; the model places no
                    // structure or constraint on their contents.
                    b.Property<string>("OriginSerialized")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginType")
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadSerialized")
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadType")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("Timestamp")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId");

                    b.ToTable("ProjectEvent", (string)null);
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.ProjectStatus", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    // StepNumber has no index or uniqueness constraint, so two statuses may share
                    // a step number.
                    b.Property<int>("StepNumber")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ProjectStatuses", (string)null);
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.UndoRedo", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .HasColumnType("TEXT");

                    b.Property<string>("Patch")
                        .HasColumnType("TEXT");

                    // ProgramId is a non-nullable Guid; it is the required foreign key used by the
                    // cascade relationship configured below.
                    b.Property<global::System.Guid>("ProgramId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Redo")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ProgramId");

                    b.ToTable("UndoRedo", (string)null);
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.User", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("IterationCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<string>("PasswordHash")
                        .HasColumnType("TEXT");

                    b.Property<string>("Salt")
                        .HasColumnType("TEXT");

                    // UserRoleId is non-nullable, so every user must reference a role; the
                    // relationship below makes it required.
                    b.Property<global::System.Guid>("UserRoleId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("UserRoleId");

                    b.ToTable("Users", (string)null);
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.UserRole", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<int>("PermissionFlags")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("UserRoles", (string)null);
                });

            // This second block for Program adds its relationships and owned types after all
            // entities have their scalar columns.
            modelBuilder.Entity("Obratia.Stanza.Persistence.Program", b =>
                {
                    // The null navigation name means Program has no reference back to Project,
                    // only Project's Programs collection. Cascade means deleting a project deletes
                    // its programs.
                    b.HasOne("Obratia.Stanza.Persistence.Project", null)
                        .WithMany("Programs")
                        .HasForeignKey("ProjectId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    // TtmlDocument is owned and shares the Programs table, so its text columns sit
                    // on the program row. Its key ProgramId is the same value as the program's Id.
                    b.OwnsOne("Obratia.Stanza.Persistence.TtmlDocument", "Document", b1 =>
                        {
                            b1.Property<global::System.Guid>("ProgramId")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Body")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Div")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Layout")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Metadata")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Styling")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Tt")
                                .HasColumnType("TEXT");

                            b1.HasKey("ProgramId");

                            b1.ToTable("Programs", (string)null);

                            // The owner link reuses ProgramId as both key and foreign key, tying
                            // each document to exactly one program.
                            b1.WithOwner()
                                .HasForeignKey("ProgramId");

                            // Paragraphs are an owned collection with their own Paragraph table
                            // and a long key generated on add. Each row points back to its
                            // document through TtmlDocumentProgramId, which holds the program's
                            // Id.
                            b1.OwnsMany("Obratia.Stanza.Persistence.Paragraph", "Paragraphs", b2 =>
                                {
                                    b2.Property<long>("Id")
                                        .ValueGeneratedOnAdd()
                                        .HasColumnType("INTEGER");

                                    b2.Property<string>("Element")
                                        .HasColumnType("TEXT");

                                    // Seq is a float stored as REAL.
                                    b2.Property<float>("Seq")
                                        .HasColumnType("REAL");

                                    b2.Property<global::System.Guid>("TtmlDocumentProgramId")
                                        .HasColumnType("TEXT");

                                    b2.Property<string>("XmlId")
                                        .HasColumnType("TEXT");

                                    b2.HasKey("Id");

                                    // Indexes the owner key so a document's paragraphs can be
                                    // loaded without scanning the whole table.
                                    b2.HasIndex("TtmlDocumentProgramId");

                                    b2.ToTable("Paragraph", (string)null);

                                    b2.WithOwner()
                                        .HasForeignKey("TtmlDocumentProgramId");
                                });

                            b1.Navigation("Paragraphs");
                        });

                    // Marking Document as required means EF expects every program row to carry a
                    // document instead of treating all-null document columns as a missing one.
                    b.Navigation("Document")
                        .IsRequired();
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.Project", b =>
                {
                    // SetNull: deleting a user clears AssigneeId on the projects assigned to them
                    // instead of deleting those projects.
                    b.HasOne("Obratia.Stanza.Persistence.User", "Assignee")
                        .WithMany()
                        .HasForeignKey("AssigneeId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.SetNull);

                    // Deleting a status likewise clears StatusId on the projects that used it.
                    b.HasOne("Obratia.Stanza.Persistence.ProjectStatus", "Status")
                        .WithMany()
                        .HasForeignKey("StatusId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.SetNull);

                    // CaptionsConfiguration is owned and split into the Projects table, keyed by
                    // the project's own Id.
                    b.OwnsOne("Obratia.Stanza.Persistence.CaptionsConfiguration", "Configuration", b1 =>
                        {
                            b1.Property<global::System.Guid>("ProjectId")
                                .HasColumnType("TEXT");

                            b1.Property<double>("MaxCPS")
                                .HasColumnType("REAL");

                            b1.Property<double>("MaxDuration")
                                .HasColumnType("REAL");

                            b1.Property<int>("MaxLineCount")
                                .HasColumnType("INTEGER");

                            b1.Property<int>("MaxLineLength")
                                .HasColumnType("INTEGER");

                            b1.Property<double>("MinDuration")
                                .HasColumnType("REAL");

                            // Mode is stored as an INTEGER column.
                            b1.Property<int>("Mode")
                                .HasColumnType("INTEGER");

                            b1.HasKey("ProjectId");

                            b1.ToTable("Projects", (string)null);

                            b1.WithOwner()
                                .HasForeignKey("ProjectId");
                        });

                    b.Navigation("Assignee");

                    b.Navigation("Configuration");

                    b.Navigation("Status");
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.ProjectEvent", b =>
                {
                    // Cascade: deleting a project removes its events along with it. Unlike
                    // Program, ProjectEvent keeps a Project navigation.
                    b.HasOne("Obratia.Stanza.Persistence.Project", "Project")
                        .WithMany("Events")
                        .HasForeignKey("ProjectId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.UndoRedo", b =>
                {
                    // Undo/redo entries are deleted with their program. They have no navigation
                    // back; Program reaches them through History.
                    b.HasOne("Obratia.Stanza.Persistence.Program", null)
                        .WithMany("History")
                        .HasForeignKey("ProgramId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.User", b =>
                {
                    // NoAction means EF neither cascades nor clears anything when a role is
                    // deleted, so users must be reassigned or removed before their role is
                    // deleted.
                    b.HasOne("Obratia.Stanza.Persistence.UserRole", "UserRole")
                        .WithMany()
                        .HasForeignKey("UserRoleId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.NoAction)
                        .IsRequired();

                    b.Navigation("UserRole");
                });

            // Collection navigations are declared last, once every relationship they belong to
            // exists.
            modelBuilder.Entity("Obratia.Stanza.Persistence.Program", b =>
                {
                    b.Navigation("History");
                });

            modelBuilder.Entity("Obratia.Stanza.Persistence.Project", b =>
                {
                    // Events and Programs are the collection ends of the two cascade relationships
                    // configured above.
                    b.Navigation("Events");

                    b.Navigation("Programs");
                });
#pragma warning restore 612, 618
        }
    }
}

/*
 * Brings the database schema up to date and can run again safely. Each table, column and stored
 * procedure is first looked up in INFORMATION_SCHEMA. A table or column is added only when it is
 * missing. A procedure is created when absent and otherwise altered, so its body is rewritten on
 * every run. The steps run top to bottom in a fixed order: missing tables in one batch, missing
 * columns in a second batch, three more column additions, the feedback procedures, two tapal
 * tables, and finally the login procedure. The order matters because later statements refer to
 * tables and columns that earlier ones add. All SQL goes through d2, and any exception ends the
 * run and is shown on the page label.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using Gios.Pdf;

public partial class i_patch_master : System.Web.UI.Page
{
   /// <summary>
   /// Takes no input and returns nothing. Its only visible effects are the DDL statements it sends,
   /// plus the error text written to lbler when something fails. Every check is repeated on each
   /// call, so calling it again after success re-sends only the procedure definitions (as ALTER),
   /// not the tables or columns.
   /// </summary>
   public void comman()
    {
        try
        {
            // Collects the CREATE TABLE statements for every missing table so they run as one
            // batch. An empty string at the end means nothing is missing and no call is made.
            string Tablequery = string.Empty;

            // Every existence check compares the returned text with "0" and treats that as "not
            // found". Any other value, such as the table name itself, skips the CREATE.
            string tablename7 = d2.GetFunction("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME='CO_VendorMaster'");
            if (tablename7 == "0")
            {
                // This first append uses plain assignment rather than concatenation. That is
                // harmless only because Tablequery is still empty at this point, so this check
                // must stay first.
                Tablequery = " CREATE TABLe CO_VendorMaster(VendorPK BigInt IDENTITY(1,1) Constraint PKVendorMaster PRIMARY KEY,VendorCode nvarchar(30),VendorCompName nvarchar(200),VendorType int,VendorAddress nvarchar(100),VendorStreet nvarchar(100),VendorCity nvarchar(100),VendorDist BigInt,VendorState BigInt,VendorPin nvarchar(6), VendorPhoneNo nvarchar(30),VendorFaxNo nvarchar(30),VendorEmailID nvarchar(50),VendorWebsite nvarchar(100), VendorStartYear nvarchar(4),VendorPayType Bit,VendorStatus tinyint,VendorBlockFrom Datetime,VendorBlockTo Datetime,VendorCSTNo nvarchar(30),VendorTINNo nvarchar(30),VendorPANNo nvarchar(30))";
            }
            string tablename = d2.GetFunction("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME='CO_MarkMaster'");
            if (tablename == "0")
            {
                // Each statement starts with a space, so the concatenated batch still separates
                // statements. Example: if only CO_MarkMaster and Co_Question_Type are missing, the
                // batch becomes " CREATE TABLE CO_MarkMaster(...) Create table Co_Question_Type
                // (...)" and one call creates both.
                Tablequery = Tablequery + " CREATE TABLE CO_MarkMaster(MarkMasterPK BigInt IDENTITY(1,1) Primary Key,MarkTypeAcr nvarchar(10),MarkType nvarchar(50),Point int,CollegeCode int)";

            }
            string tablename1 = d2.GetFunction("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME='CO_CommonSettings'");
            if (tablename1 == "0")
            {
                Tablequery = Tablequery + " CREATE TABLE CO_CommonSettings(SettingName nvarchar(100),SettingValue nvarchar(50),CollegeCode Int)";

            }
            string tablename2 = d2.GetFunction("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME='CO_StudentTutor'");
            if (tablename2 == "0")
            {
                Tablequery = Tablequery + " CREATE TABLE CO_StudentTutor(StudentTutorPK BigInt IDENTITY(1,1) CONSTRAINT PKStudentTutor PRIMARY KEY,App_No BigInt,StaffMasterFK BigInt,TutorFor tinyint)";

            }
            string tablename3 = d2.GetFunction("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME='CO_MasterValues'");
            if (tablename3 == "0")
            {
                Tablequery = Tablequery + " CREATE TABLE CO_MasterValues(MasterCode BigInt IDENTITY(1,1),MasterValue nvarchar(200),MasterCriteria nvarchar(30),MasterCriteria1 nvarchar(30),MasterCriteriaValue1 nvarchar(200),MasterCriteriaValue2 nvarchar(200),MasterCriteriaValue3 nvarchar(200),MasterCriteriaValue4 nvarchar(200),CollegeCode Int)";
            }
            tablename3 = d2.GetFunction("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME='Co_Question_Type'");
            if (tablename3 == "0")
            {
                // Co_Question_Type is created here without FeedbackFk. That column comes from the
                // column batch below, which runs after this batch, so a fresh database ends up
                // with the full column set by the end of this method.
                Tablequery = Tablequery + " Create table Co_Question_Type (QuestionmasterFK bigint,MarkMasterFK bigint,HeaderCode bigint)";
            }
            // The single call runs only when at least one table was missing. Because the column
            // batch below may alter these tables, it must not run before this call.
            if (Tablequery != "")
            {
                d2.update_method_wo_parameter(Tablequery, "Text");
            }




            // Builds a second batch the same way, this time of ALTER TABLE ... ADD statements.
            // Each is appended only when INFORMATION_SCHEMA.COLUMNS has no row for that table and
            // column pair.
            string Tablecolquery = string.Empty;



            // The six checks from here cover CO_VendorMaster. They extend the vendor columns
            // created in the first batch with identity, mobile, magazine-type, name and country
            // fields.
            string columnname56 = d2.GetFunction("  SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CO_VendorMaster' AND COLUMN_NAME = 'IdentityType'");
            if (columnname56 == "0")
            {
                Tablecolquery = Tablecolquery + " Alter Table CO_VendorMaster Add IdentityType BigInt";
            }

            string columnname12 = d2.GetFunction("  SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CO_VendorMaster' AND COLUMN_NAME = 'IdentityNo'");
            if (columnname12 == "0")
            {
                Tablecolquery = Tablecolquery + "  Alter Table CO_VendorMaster Add IdentityNo nvarchar (200)";
            }

            string columnname13 = d2.GetFunction("  SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CO_VendorMaster' AND COLUMN_NAME = 'VendorMobileNo'");
            if (columnname13 == "0")
            {
                Tablecolquery = Tablecolquery + " Alter Table CO_VendorMaster Add VendorMobileNo nvarchar(20)";
            }


            string columnname14 = d2.GetFunction("  SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CO_VendorMaster' AND COLUMN_NAME = 'TypeofMagazine'");
            if (columnname14 == "0")
            {
                Tablecolquery = Tablecolquery + "  alter table CO_VendorMaster add TypeofMagazine bigint";
            }


            string columnname132 = d2.GetFunction("  SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CO_VendorMaster' AND COLUMN_NAME = 'VendorName'");
            if (columnname132 == "0")
            {
                Tablecolquery = Tablecolquery + "  alter table CO_VendorMaster add VendorName nvarchar (200)";
            }

            string columnname52 = d2.GetFunction("  SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CO_VendorMaster' AND COLUMN_NAME = 'VendorCountry'");
            if (columnname52 == "0")
            {
                Tablecolquery = Tablecolquery + " alter table CO_VendorMaster add VendorCountry bigint";
            }

            // The next two checks add CO_FeedBackMaster columns. CO_FeedBackMaster is not created
            // in this method, so it must already exist for these ALTERs to succeed.
            columnname52 = d2.GetFunction("  SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CO_FeedBackMaster' AND COLUMN_NAME = 'Acadamic_Isgeneral'");
            if (columnname52 == "0")
            {
                Tablecolquery = Tablecolquery + "  alter table CO_FeedBackMaster add Acadamic_Isgeneral bit";
            }
            columnname52 = d2.GetFunction("  SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CO_FeedBackMaster' AND COLUMN_NAME = 'IsType_Individual'");
            if (columnname52 == "0")
            {
                Tablecolquery = Tablecolquery + "   alter table CO_FeedBackMaster add IsType_Individual bit";
            }
            // Adds FeedbackFk to Co_Question_Type. The Feedback_acadamic_general and FeedbackQuery
            // procedures below join on qt.FeedbackFk.
            columnname52 = d2.GetFunction("  SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Co_Question_Type' AND COLUMN_NAME = 'FeedbackFk'");
            if (columnname52 == "0")
            {
                Tablecolquery = Tablecolquery + "   alter table Co_Question_Type add FeedbackFk bigint";
            }
            // Runs every pending column addition as one statement batch, again only when at least
            // one was queued.
            if (Tablecolquery != "")
            {
                d2.update_method_wo_parameter(Tablecolquery, "Text");
            }

            // These three calls pass ExecuteQuery an ALTER statement together with the table and
            // column it adds, then 1 and null. They add the IsSubjectType and SubjectType columns,
            // which the FeedbackQuery and FeedbackQuestion procedures read.
            ExecuteQuery("Alter table co_feedbackmaster Add IsSubjectType bit", "co_feedbackmaster", "IsSubjectType", 1, null);
            ExecuteQuery("Alter table CO_FeedBackQuestions Add IsSubjectType bit", "CO_FeedBackQuestions", "IsSubjectType", 1, null);
            ExecuteQuery("Alter table CO_FeedBackQuestions Add SubjectType nvarchar(max)", "CO_FeedBackQuestions", "SubjectType", 1, null);




            string procedurename = string.Empty;

            procedurename = string.Empty;
            // Procedures are checked in INFORMATION_SCHEMA.ROUTINES by name. "0" selects CREATE;
            // anything else selects ALTER. SQL Server rejects CREATE PROCEDURE for a name that
            // already exists, so the prefix is what lets this method run on both new and existing
            // databases.
            string value7 = d2.GetFunction(" SELECT Routine_name FROM [INFORMATION_SCHEMA].[ROUTINES] WHERE [Routine_name] = 'FeedbackQuery'");
            if (value7 == "0")
            {
                procedurename = "Create";
            }
            else
            {
                procedurename = "Alter ";
            }
            // FeedbackQuery returns several result sets in order. First come the questions tied to
            // @UnicodeValue, ordered by SubjectType. Next come mark options: the college's mark
            // types by Point descending when @filteroptionmark is 0, otherwise the per-question
            // mark mapping. Then come the subjects, the staff for those subjects, and the optional
            // subjects. The subject and batch filters wrap both sides in commas so whole list
            // items match. Example: degree_code 45 with @degree_code '12,45' searches ',45,' in
            // ',12,45,', which is found. Degree 4 gives ',4,', which is not found. Inside the
            // dynamic SQL each comma literal is written with doubled quotes. The staff query
            // filters on Sections only when @sections is not empty.
            procedurename = procedurename + "  procedure FeedbackQuery @UnicodeValue varchar(10),@CollegeCode varchar(10),@degree_code varchar(max),  @batch_year varchar(max),@Semester varchar(10),@sections varchar(10),@subjectType VARCHAR(max),   @OptionalSubjectType varchar(max),@filteroptionmark varchar(10) as DECLARE @Subject NVARCHAR(MAX),@optional nvarchar(max),@params nvarchar(max) SET @params = N'@degree_code varchar(max),@batch_year varchar(max),@Semester varchar(10),@subjectType varchar(max),@OptionalSubjectType varchar(max)'  begin select  qm.HeaderCode, (select TextVal from TextValTable where TextCode= HeaderCode) as HeaderName,qm.Question,qm.QuestionMasterPK,FeedBackName, FeedBackMasterPK,isnull(m.IsSubjectType,0)IsSubjectType,q.SubjectType   from CO_FeedBackMaster m,CO_FeedBackQuestions q  ,CO_QuestionMaster qm, CO_FeedbackUniCode Fu where  m.FeedBackMasterPK =q.FeedBackMasterFK and qm.QuestionMasterPK=q.QuestionMasterFK and Fu.FeedbackMasterFK =q.FeedBackMasterFK and Fu.FeedbackUnicode =@UnicodeValue order by q.SubjectType if(@filteroptionmark=0) select distinct MarkType,MarkMasterPK,point from CO_MarkMaster where CollegeCode=@CollegeCode order by Point desc   else select distinct m.MarkMasterPK,m.MarkType,qt.QuestionmasterFK,qt.FeedbackFk from Co_Question_Type qt,CO_MarkMaster m,CO_QuestionMaster q where qt.MarkMasterFK=m.MarkMasterPK and qt.QuestionmasterFK=q.QuestionMasterPK and qt.HeaderCode=q.HeaderCode and m.CollegeCode=q.CollegeCode and q.CollegeCode=@CollegeCode   SET @Subject='select distinct s.subject_no,subject_code,subject_name,sm.subject_type from syllabus_master c ,subject s,sub_sem sm where s.syll_code =c.syll_code and sm.subType_no =s.subType_no and sm.syll_code=c.syll_code  and  charindex('',''+convert(varchar(20),c.degree_code)+'','','',''+@degree_code+'','')>0 and charindex('',''+convert(varchar(20),c.Batch_Year)+'','','',''+@batch_year+'','')>0 and charindex('',''+convert(varchar(20),c.Semester)+'','','',''+@Semester+'','')>0 and charindex('',''+sm.subject_type+'','','',''+@subjectType+'','')>0' EXEC sp_executesql @Subject,@params,@degree_code,@batch_year,@Semester,@subjectType,@OptionalSubjectType if(@sections!='') select distinct  ss.staff_code,s.staff_name,ss.subject_no   from staff_selector ss,staffmaster s where ss.staff_code =s.staff_code and charindex(','+convert(varchar(20),batch_year)+',',','+@batch_year+',')>0 and  Sections= @sections  else select distinct ss.staff_code,s.staff_name,ss.subject_no   from staff_selector ss,staffmaster s where ss.staff_code =s.staff_code and charindex(','+convert(varchar(20),batch_year)+',',','+@batch_year+',')>0 set @optional='select distinct s.subject_no,subject_code,subject_name from syllabus_master c ,subject s,sub_sem sm where  s.syll_code =c.syll_code and sm.subType_no =s.subType_no  and  sm.syll_code=c.syll_code and charindex('',''+convert(varchar(20),c.degree_code)+'','','',''+@degree_code+'','')>0 and charindex('',''+convert(varchar(20),c.Batch_Year)+'','','',''+@batch_year+'','')>0 and charindex('',''+convert(varchar(20),c.Semester)+'','','',''+@Semester+'','')>0 and charindex('',''+sm.subject_type+'','','',''+@OptionalSubjectType+'','')>0' EXEC sp_executesql @optional,@params,@degree_code,@batch_year,@Semester,@subjectType,@OptionalSubjectType end ";
            d2.update_method_wo_parameter(procedurename, "Text");


            procedurename = string.Empty;
            // Same create-or-alter choice as above, applied to FeedbackQuestion.
            string value5 = d2.GetFunction(" SELECT Routine_name FROM [INFORMATION_SCHEMA].[ROUTINES] WHERE [Routine_name] = 'FeedbackQuestion'");
            if (value5 == "0")
            {
                procedurename = "create ";
            }
            else
            {
                procedurename = "alter ";
            }
            // FeedbackQuestion returns two result sets. The first holds every question of
            // @QuestionType whose CollegeCode appears in the comma-separated @collegecode, using
            // the same comma-wrapping match. It is left-joined so that questions not yet in any
            // feedback still appear, with SubjectType defaulting to empty. The second lists the
            // questions already used by the feedbacks named in the comma-separated @feedbackName,
            // together with each feedback's IsSubjectType.
            procedurename = procedurename + " procedure FeedbackQuestion  @QuestionType varchar(10),@collegecode varchar(10),@feedbackName nvarchar(max) as DECLARE @Query NVARCHAR(MAX), @Query1 NVARCHAR(MAX) begin SET @Query='select distinct HeaderCode,TextVal as HeaderName,Question,isnull(fb.SubjectType,'''')SubjectType, QuestionMasterPK , QuestType from TextValTable t,CO_QuestionMaster q left join CO_FeedBackQuestions fb on q.QuestionMasterPK=fb.QuestionMasterFK where t.TextCode=q.HeaderCode and QuestType =@QuestionType and charindex('',''+convert(varchar(20),CollegeCode)+'','','',''+@collegecode+'','')>0' EXEC sp_executesql @Query,N'@QuestionType varchar(10),@collegecode varchar(10)',@QuestionType,@collegecode SET @Query1='select distinct QuestionMasterFK,fm.IsSubjectType from CO_FeedBackQuestions fb,CO_FeedBackMaster fm where fb.FeedBackMasterFK =fm.FeedBackMasterPK and charindex('',''+fm.FeedBackName+'','','',''+@feedbackName+'','')>0' EXEC sp_executesql @Query1,N'@feedbackName nvarchar(max)',@feedbackName end";
            d2.update_method_wo_parameter(procedurename, "Text");




            procedurename = string.Empty;
            // From here on the CREATE and ALTER texts are written out in full in each branch
            // instead of being built from a prefix. The two branches of each pair must be kept
            // identical when the procedure changes.
            string value9 = d2.GetFunction(" SELECT Routine_name FROM [INFORMATION_SCHEMA].[ROUTINES] WHERE [Routine_name] = 'OnlinefeedbackIsgeneralsave'");
            if (value9.Trim() == "0")
            {
                // Saves one general answer as an upsert keyed by feedback, question and
                // FeedbackUnicode. An existing row gets its MarkMasterPK replaced; otherwise a new
                // row is inserted. Each attempt runs in its own transaction. On the two error
                // numbers tested in CATCH, it rolls back and retries after a short wait. Tracing
                // @retry from 5: failures one to four leave 4, 3, 2, 1 and retry, and the fifth
                // failure reaches 0 and rethrows. That gives at most five attempts. Any other
                // error rolls back and rethrows at once, and success commits and breaks out of the
                // loop.
                procedurename = "   CREATE proc OnlinefeedbackIsgeneralsave @feedbackfk varchar(50),@questionfk varchar(50),@uniquecode varchar(50),@markmasterfk varchar(50) as DECLARE @retry  tinyint SET @retry  = 5 WHILE @retry >0 BEGIN TRY BEGIN TRANSACTION;   if exists (select * from CO_StudFeedBack where FeedBackMasterFK =@feedbackfk and QuestionMasterFK =@questionfk and FeedbackUnicode= @uniquecode ) update CO_StudFeedBack set MarkMasterPK =@markmasterfk where FeedBackMasterFK =@feedbackfk and FeedbackUnicode=@uniquecode and QuestionMasterFK =@questionfk else  insert into CO_StudFeedBack (FeedbackUnicode,FeedBackMasterFK,QuestionMasterFK,MarkMasterPK) values (@uniquecode,@feedbackfk,@questionfk,@markmasterfk) COMMIT TRANSACTION; BREAK END TRY BEGIN CATCH   ROLLBACK TRANSACTION; if (ERROR_NUMBER() = 1205 OR ERROR_NUMBER() = 1222) BEGIN SET @retry = @retry - 1 IF @retry > 0 BEGIN WAITFOR DELAY '00:00:00.05' CONTINUE END END; THROW; END CATCH;";

                d2.update_method_wo_parameter(procedurename, "Text");
            }
            else
            {
                // Must match the CREATE text above apart from the leading keyword.
                procedurename = "  Alter proc OnlinefeedbackIsgeneralsave @feedbackfk varchar(50),@questionfk varchar(50),@uniquecode varchar(50),@markmasterfk varchar(50) as DECLARE @retry  tinyint SET @retry  = 5 WHILE @retry >0 BEGIN TRY BEGIN TRANSACTION;   if exists (select * from CO_StudFeedBack where FeedBackMasterFK =@feedbackfk and QuestionMasterFK =@questionfk and FeedbackUnicode= @uniquecode ) update CO_StudFeedBack set MarkMasterPK =@markmasterfk where FeedBackMasterFK =@feedbackfk and FeedbackUnicode=@uniquecode and QuestionMasterFK =@questionfk else  insert into CO_StudFeedBack (FeedbackUnicode,FeedBackMasterFK,QuestionMasterFK,MarkMasterPK) values (@uniquecode,@feedbackfk,@questionfk,@markmasterfk) COMMIT TRANSACTION; BREAK END TRY BEGIN CATCH   ROLLBACK TRANSACTION; if (ERROR_NUMBER() = 1205 OR ERROR_NUMBER() = 1222) BEGIN SET @retry = @retry - 1 IF @retry > 0 BEGIN WAITFOR DELAY '00:00:00.05' CONTINUE END END; THROW; END CATCH; ";
                d2.update_method_wo_parameter(procedurename, "Text");
            }



            procedurename = "";
            // Feedback_acadamic_general returns four result sets in both branches, always
            // restricted to FeedBackType '1' and the one @FeedbackFK. The sets are the question
            // rows with a mark key, the college's mark types, the feedback's name with dates
            // formatted as style 103 (dd/mm/yyyy), and the distinct headers. When
            // @Withoutquestiontypematch is 0, the mark key comes from CO_MarkMaster. Otherwise it
            // comes from Co_Question_Type rows that match on header, question and FeedbackFk, and
            // the questions are ordered by HeaderName.
            string value10 = d2.GetFunction(" SELECT Routine_name FROM [INFORMATION_SCHEMA].[ROUTINES] WHERE [Routine_name] = 'Feedback_acadamic_general'");
            if (value10.Trim() == "0")
            {
                // Callers read the result sets by position, so adding or reordering a SELECT here
                // changes what each reader receives.
                procedurename = "   Create procedure Feedback_acadamic_general @FeedbackFK varchar(10),@CollegeCode varchar(10),@Withoutquestiontypematch varchar(10) as begin    if(@Withoutquestiontypematch=0)        begin   select  qm.HeaderCode, (select TextVal from TextValTable where TextCode= qm.HeaderCode) as HeaderName,qm.Question,qm.QuestionMasterPK,FeedBackMasterPK,qt.MarkMasterPK as MarkMasterFK from CO_FeedBackMaster m,CO_FeedBackQuestions q  ,CO_QuestionMaster qm,CO_MarkMaster qt where m.FeedBackMasterPK =q.FeedBackMasterFK and qm.QuestionMasterPK=q.QuestionMasterFK  and FeedBackType ='1' and FeedBackMasterPK =@FeedbackFK order by StartDate desc  select distinct MarkType, MarkMasterPK   from CO_MarkMaster where CollegeCode =@CollegeCode select FeedBackMasterPK, FeedBackName, CONVERT(varchar(10), StartDate,103) as StartDate,CONVERT(varchar(10), EndDate,103) as EndDate from CO_FeedBackMaster where FeedBackType ='1' and FeedBackMasterPK=@FeedbackFK order by StartDate desc  select distinct qm.HeaderCode, (select TextVal from TextValTable where TextCode= qm.HeaderCode) as HeaderName,qm.QuestionMasterPK from CO_FeedBackMaster m,CO_FeedBackQuestions q  ,CO_QuestionMaster qm  where m.FeedBackMasterPK =q.FeedBackMasterFK and qm.QuestionMasterPK=q.QuestionMasterFK  and FeedBackType ='1' and FeedBackMasterPK in (select top 1 FeedBackMasterPK  from CO_FeedBackMaster where FeedBackType ='1' and FeedBackMasterPK=@FeedbackFK order by StartDate desc)    end    else       begin    select  qm.HeaderCode, (select TextVal from TextValTable where TextCode= qm.HeaderCode) as HeaderName,qm.Question,qm.QuestionMasterPK,qt.FeedbackFk as FeedBackMasterPK,qt.MarkMasterFK from CO_FeedBackMaster m,CO_FeedBackQuestions q  ,CO_QuestionMaster qm,Co_Question_Type qt where qt.HeaderCode=qm.HeaderCode and qt.QuestionmasterFK=qm.QuestionMasterPK and  m.FeedBackMasterPK =q.FeedBackMasterFK and qm.QuestionMasterPK=q.QuestionMasterFK  and FeedBackType ='1' and qt.FeedbackFk=m.FeedBackMasterPK and  FeedBackMasterPK =@FeedbackFK order by HeaderName  select distinct MarkType, MarkMasterPK   from CO_MarkMaster where CollegeCode =@CollegeCode  select FeedBackMasterPK, FeedBackName, CONVERT(varchar(10), StartDate,103) as StartDate,CONVERT(varchar(10), EndDate,103) as EndDate from CO_FeedBackMaster where FeedBackType ='1' and FeedBackMasterPK=@FeedbackFK order by StartDate desc   select distinct qm.HeaderCode, (select TextVal from TextValTable where TextCode= qm.HeaderCode) as HeaderName,qm.QuestionMasterPK from CO_FeedBackMaster m,CO_FeedBackQuestions q  ,CO_QuestionMaster qm ,Co_Question_Type qt where qt.HeaderCode=qm.HeaderCode and qt.QuestionmasterFK=qm.QuestionMasterPK and  m.FeedBackMasterPK =q.FeedBackMasterFK and qm.QuestionMasterPK=q.QuestionMasterFK  and FeedBackType ='1' and m.FeedBackMasterPK=qt.FeedbackFk and FeedBackMasterPK in (select top 1 FeedBackMasterPK  from CO_FeedBackMaster where FeedBackType ='1' and FeedBackMasterPK=@FeedbackFK order by StartDate desc)        end   end ";
                d2.update_method_wo_parameter(procedurename, "Text");
            }
            else
            {
                procedurename = "  Alter procedure Feedback_acadamic_general @FeedbackFK varchar(10),@CollegeCode varchar(10),@Withoutquestiontypematch varchar(10) as begin    if(@Withoutquestiontypematch=0)        begin   select  qm.HeaderCode, (select TextVal from TextValTable where TextCode= qm.HeaderCode) as HeaderName,qm.Question,qm.QuestionMasterPK,FeedBackMasterPK,qt.MarkMasterPK as MarkMasterFK from CO_FeedBackMaster m,CO_FeedBackQuestions q  ,CO_QuestionMaster qm,CO_MarkMaster qt where m.FeedBackMasterPK =q.FeedBackMasterFK and qm.QuestionMasterPK=q.QuestionMasterFK  and FeedBackType ='1' and FeedBackMasterPK =@FeedbackFK order by StartDate desc  select distinct MarkType, MarkMasterPK   from CO_MarkMaster where CollegeCode =@CollegeCode select FeedBackMasterPK, FeedBackName, CONVERT(varchar(10), StartDate,103) as StartDate,CONVERT(varchar(10), EndDate,103) as EndDate from CO_FeedBackMaster where FeedBackType ='1' and FeedBackMasterPK=@FeedbackFK order by StartDate desc  select distinct qm.HeaderCode, (select TextVal from TextValTable where TextCode= qm.HeaderCode) as HeaderName,qm.QuestionMasterPK from CO_FeedBackMaster m,CO_FeedBackQuestions q  ,CO_QuestionMaster qm  where m.FeedBackMasterPK =q.FeedBackMasterFK and qm.QuestionMasterPK=q.QuestionMasterFK  and FeedBackType ='1' and FeedBackMasterPK in (select top 1 FeedBackMasterPK  from CO_FeedBackMaster where FeedBackType ='1' and FeedBackMasterPK=@FeedbackFK order by StartDate desc)    end    else       begin    select  qm.HeaderCode, (select TextVal from TextValTable where TextCode= qm.HeaderCode) as HeaderName,qm.Question,qm.QuestionMasterPK,qt.FeedbackFk as FeedBackMasterPK,qt.MarkMasterFK from CO_FeedBackMaster m,CO_FeedBackQuestions q  ,CO_QuestionMaster qm,Co_Question_Type qt where qt.HeaderCode=qm.HeaderCode and qt.QuestionmasterFK=qm.QuestionMasterPK and  m.FeedBackMasterPK =q.FeedBackMasterFK and qm.QuestionMasterPK=q.QuestionMasterFK  and FeedBackType ='1' and qt.FeedbackFk=m.FeedBackMasterPK and  FeedBackMasterPK =@FeedbackFK order by HeaderName  select distinct MarkType, MarkMasterPK   from CO_MarkMaster where CollegeCode =@CollegeCode  select FeedBackMasterPK, FeedBackName, CONVERT(varchar(10), StartDate,103) as StartDate,CONVERT(varchar(10), EndDate,103) as EndDate from CO_FeedBackMaster where FeedBackType ='1' and FeedBackMasterPK=@FeedbackFK order by StartDate desc   select distinct qm.HeaderCode, (select TextVal from TextValTable where TextCode= qm.HeaderCode) as HeaderName,qm.QuestionMasterPK from CO_FeedBackMaster m,CO_FeedBackQuestions q  ,CO_QuestionMaster qm ,Co_Question_Type qt where qt.HeaderCode=qm.HeaderCode and qt.QuestionmasterFK=qm.QuestionMasterPK and  m.FeedBackMasterPK =q.FeedBackMasterFK and qm.QuestionMasterPK=q.QuestionMasterFK  and FeedBackType ='1' and m.FeedBackMasterPK=qt.FeedbackFk and FeedBackMasterPK in (select top 1 FeedBackMasterPK  from CO_FeedBackMaster where FeedBackType ='1' and FeedBackMasterPK=@FeedbackFK order by StartDate desc)        end   end ";
                d2.update_method_wo_parameter(procedurename, "Text");
            } 
            // feedback_markstaffappid takes no parameters. It returns every mark type and then a
            // staff_code to appl_id mapping, joined through appl_no.
            string value11 = d2.GetFunction(" SELECT Routine_name FROM [INFORMATION_SCHEMA].[ROUTINES] WHERE [Routine_name] = 'feedback_markstaffappid'");
            if (value11.Trim() == "0")
            {
                procedurename = " Create proc feedback_markstaffappid as begin select MarkMasterPK,MarkType from CO_MarkMaster select appl_id,s.staff_code from staff_appl_master sa,staffmaster s where sa.appl_no=s.appl_no end ";
                d2.update_method_wo_parameter(procedurename, "Text");
            }
            else
            {
                procedurename = " alter proc feedback_markstaffappid as begin select MarkMasterPK,MarkType from CO_MarkMaster select appl_id,s.staff_code from staff_appl_master sa,staffmaster s where sa.appl_no=s.appl_no end ";
                d2.update_method_wo_parameter(procedurename, "Text");
            }




            procedurename = "";
            // Onlinefeedbacksave uses the same retry and upsert pattern as
            // OnlinefeedbackIsgeneralsave. Its key adds SubjectNo and StaffApplNo, so one code can
            // hold a separate answer for each subject and staff pair on the same question.
            string value20 = d2.GetFunction(" SELECT Routine_name FROM [INFORMATION_SCHEMA].[ROUTINES] WHERE [Routine_name] = 'Onlinefeedbacksave'");
            if (value20.Trim() == "0")
            {
                // The insert fills StaffApplNo and SubjectNo as well. That matches the five-column
                // lookup and keeps a second save for the same pair on the update path.
                procedurename = " create proc Onlinefeedbacksave @feedbackfk varchar(50),@questionfk varchar(50),@uniquecode varchar(50),@subjectno bigint,@staffapplid bigint,@markmasterfk varchar(50) as DECLARE @retry  tinyint SET @retry  = 5 WHILE @retry >0 BEGIN TRY BEGIN TRANSACTION; if exists (select * from CO_StudFeedBack where FeedBackMasterFK =@feedbackfk and QuestionMasterFK =@questionfk and FeedbackUnicode= @uniquecode and  SubjectNo =@subjectno and StaffApplNo=@staffapplid) update CO_StudFeedBack set MarkMasterPK =@markmasterfk where FeedBackMasterFK =@feedbackfk and FeedbackUnicode=@uniquecode and QuestionMasterFK =@questionfk and  SubjectNo =@subjectno and StaffApplNo=@staffapplid else  insert into CO_StudFeedBack (FeedbackUnicode,FeedBackMasterFK,QuestionMasterFK,MarkMasterPK,StaffApplNo,SubjectNo) values (@uniquecode,@feedbackfk,@questionfk,@markmasterfk,@staffapplid,@subjectno) COMMIT TRANSACTION; BREAK END TRY BEGIN CATCH   ROLLBACK TRANSACTION; if (ERROR_NUMBER() = 1205 OR ERROR_NUMBER() = 1222) BEGIN SET @retry = @retry - 1 IF @retry > 0 BEGIN WAITFOR DELAY '00:00:00.05' CONTINUE END END; THROW; END CATCH;";

                d2.update_method_wo_parameter(procedurename, "Text");
            }
            else
            {
                procedurename = " alter proc Onlinefeedbacksave @feedbackfk varchar(50),@questionfk varchar(50),@uniquecode varchar(50),@subjectno bigint,@staffapplid bigint,@markmasterfk varchar(50) as DECLARE @retry  tinyint SET @retry  = 5 WHILE @retry >0 BEGIN TRY BEGIN TRANSACTION; if exists (select * from CO_StudFeedBack where FeedBackMasterFK =@feedbackfk and QuestionMasterFK =@questionfk and FeedbackUnicode= @uniquecode and  SubjectNo =@subjectno and StaffApplNo=@staffapplid) update CO_StudFeedBack set MarkMasterPK =@markmasterfk where FeedBackMasterFK =@feedbackfk and FeedbackUnicode=@uniquecode and QuestionMasterFK =@questionfk and  SubjectNo =@subjectno and StaffApplNo=@staffapplid else  insert into CO_StudFeedBack (FeedbackUnicode,FeedBackMasterFK,QuestionMasterFK,MarkMasterPK,StaffApplNo,SubjectNo) values (@uniquecode,@feedbackfk,@questionfk,@markmasterfk,@staffapplid,@subjectno) COMMIT TRANSACTION; BREAK END TRY BEGIN CATCH   ROLLBACK TRANSACTION; if (ERROR_NUMBER() = 1205 OR ERROR_NUMBER() = 1222) BEGIN SET @retry = @retry - 1 IF @retry > 0 BEGIN WAITFOR DELAY '00:00:00.05' CONTINUE END END; THROW; END CATCH;";
                d2.update_method_wo_parameter(procedurename, "Text");
            }

            // IndividualfeedbackIsgeneralsave keys the upsert on App_No instead of
            // FeedbackUnicode, so answers are tied to an application number rather than a feedback
            // code. The retry behaviour is the same.
            string value21 = d2.GetFunction(" SELECT Routine_name FROM [INFORMATION_SCHEMA].[ROUTINES] WHERE [Routine_name] = 'IndividualfeedbackIsgeneralsave'");
            if (value21.Trim() == "0")
            {
                procedurename = " CREATE proc IndividualfeedbackIsgeneralsave @feedbackfk varchar(50),@questionfk varchar(50),@app_no varchar(50),@markmasterfk varchar(50) as DECLARE @retry  tinyint SET @retry  = 5 WHILE @retry >0 BEGIN TRY BEGIN TRANSACTION;   if exists (select * from CO_StudFeedBack where FeedBackMasterFK =@feedbackfk and QuestionMasterFK =@questionfk and App_No= @app_no ) update CO_StudFeedBack set MarkMasterPK =@markmasterfk where FeedBackMasterFK =@feedbackfk and App_No=@app_no and QuestionMasterFK =@questionfk else  insert into CO_StudFeedBack (App_No,FeedBackMasterFK,QuestionMasterFK,MarkMasterPK) values (@app_no,@feedbackfk,@questionfk,@markmasterfk) COMMIT TRANSACTION; BREAK END TRY BEGIN CATCH   ROLLBACK TRANSACTION; if (ERROR_NUMBER() = 1205 OR ERROR_NUMBER() = 1222) BEGIN SET @retry = @retry - 1 IF @retry > 0 BEGIN WAITFOR DELAY '00:00:00.05' CONTINUE END END; THROW; END CATCH;";

                d2.update_method_wo_parameter(procedurename, "Text");
            }
            else
            {
                procedurename = "  Alter proc IndividualfeedbackIsgeneralsave @feedbackfk varchar(50),@questionfk varchar(50),@app_no varchar(50),@markmasterfk varchar(50) as DECLARE @retry  tinyint SET @retry  = 5 WHILE @retry >0 BEGIN TRY BEGIN TRANSACTION;   if exists (select * from CO_StudFeedBack where FeedBackMasterFK =@feedbackfk and QuestionMasterFK =@questionfk and App_No= @app_no ) update CO_StudFeedBack set MarkMasterPK =@markmasterfk where FeedBackMasterFK =@feedbackfk and App_No=@app_no and QuestionMasterFK =@questionfk else  insert into CO_StudFeedBack (App_No,FeedBackMasterFK,QuestionMasterFK,MarkMasterPK) values (@app_no,@feedbackfk,@questionfk,@markmasterfk) COMMIT TRANSACTION; BREAK END TRY BEGIN CATCH   ROLLBACK TRANSACTION; if (ERROR_NUMBER() = 1205 OR ERROR_NUMBER() = 1222) BEGIN SET @retry = @retry - 1 IF @retry > 0 BEGIN WAITFOR DELAY '00:00:00.05' CONTINUE END END; THROW; END CATCH;";
                d2.update_method_wo_parameter(procedurename, "Text");
            }



            // Unlike the first table batch, the two tapal tables are each created by their own
            // call right after their check. Tablequery7 is reused for both statements.
            string Tablequery7 = string.Empty;
            string tablename71 = d2.GetFunction("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME='TapalInward'");
            if (tablename71.Trim() == "0")
            {
                // Creates TapalInward with an identity key and nullable fields for sender,
                // routing, action and payment details.
                Tablequery7 = " CREATE TABLE [dbo].[TapalInward](\t[TapalMovementsID] [numeric](18, 0) IDENTITY(1,1) NOT NULL,\t[MemType] [tinyint] NULL,\t[App_No] [numeric](18, 0) NULL,\t[FromName] [nvarchar](30) NULL,\t[FromAdd1] [nvarchar](100) NULL,\t[FromStreet] [nvarchar](100) NULL,\t[FromCity] [nvarchar](100) NULL,\t[FromDist] [nvarchar](100) NULL,\t[FromState] [nvarchar](100) NULL,\t[FromCountry] [nvarchar](100) NULL,\t[FromPhoneNo] [nvarchar](30) NULL,\t[FromMobileNo] [nvarchar](30) NULL,\t[FromMailID] [nvarchar](30) NULL,\t[FromWebsite] [nvarchar](50) NULL,\t[MagazineName] [nvarchar](100) NULL,\t[MagazineType] [nvarchar](50) NULL,\t[MoveTo] [tinyint] NULL,\t[ToDeptCode] [nvarchar](100) NULL,\t[ToCCDeptCode] [nvarchar](100) NULL,\t[TapalSubject] [nvarchar](200) NULL,\t[Priority] [numeric](18, 0) NULL,\t[RefNo] [nvarchar](20) NULL,\t[ActionDesc] [nvarchar](200) NULL,\t[ActionStatus] [numeric](18, 0) NULL,\t[TapalType] [numeric](18, 0) NULL,\t[TapalInwardDate] [datetime] NULL,\t[TapalInwardTime] [varchar](100) NULL,\t[individual_code] [nvarchar](200) NULL,\t[ccindividual_code] [nvarchar](200) NULL,\t[tostudentno] [nvarchar](400) NULL,\t[type] [bit] NULL,\t[staff_code] [nvarchar](200) NULL,\t[ActionDate] [datetime] NULL,\t[ActionTime] [nvarchar](30) NULL,\t[ViewStatus] [bit] NULL,\t[SendNote] [bit] NULL,\t[ResponseStaff] [nvarchar](30) NULL,\t[ispayment] [bit] NULL,\t[DDNo] [varchar](100) NULL,\t[PaymentType] [tinyint] NULL,\t[DDName] [varchar](100) NULL,\t[DDDate] [datetime] NULL,\t[Paymentamount] [decimal](12, 2) NULL,\t[BankCode] [nvarchar](100) NULL,\t[BranchName] [nvarchar](200) NULL) ON [PRIMARY]";
                d2.update_method_wo_parameter(Tablequery7, "Text");
            }
            // lettertbl keeps file contents as varbinary(max) alongside name, type and date.
            // TapalInwardFk is a plain bigint with no declared foreign key.
            string tablename72 = d2.GetFunction("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME='lettertbl'");
            if (tablename72.Trim() == "0")
            {
                Tablequery7 = " CREATE TABLE [dbo].[lettertbl]([filename] [varchar](50) NULL,\t[filedata] [varbinary](max) NULL,\t[filetype] [nvarchar](100) NULL,\t[date] [datetime] NULL,\t[fileid] [nvarchar](200) NULL,\t[Memtype] [tinyint] NULL,\t[MemCode] [nvarchar](50) NULL,\t[TapalInwardFk] [bigint] NULL) ON [PRIMARY]";
                d2.update_method_wo_parameter(Tablequery7, "Text");
            }

            // procedureType and procedureQ are class members, not locals, so they are reset here
            // before use. 0 means create and 1 means alter.
            procedureType = 0;
            procedureQ = string.Empty;
            if (IsStoredProcedureAvailable("FeedbackLogin"))
            {
                procedureType = 1;
            }
            else
            {
                procedureType = 0;
            }
            // FeedbackLogin takes a feedback code and returns the matching CO_FeedbackUniCode row.
            // That row is joined to its CO_FeedbackMaster for the feedback name and college code,
            // and it comes back empty for an unknown code.
            procedureQ = (procedureType == 0 ? "create " : "alter ") + " proc FeedbackLogin @Unicode nvarchar(20) as begin select FeedbackUnicode,IsCheckFlag,FeedBackMasterfK,F.FeedbackName,f.collegecode from  CO_FeedbackUniCode FU,CO_FeedbackMaster F where f.FeedBackMasterPK=FU.FeedBackMasterFK and FeedbackUnicode= @Unicode  end ";
            // The procedure name, full text and the 0/1 type are handed to ExecuteProcedure
            // together.
            ExecuteProcedure("FeedbackLogin", procedureQ, procedureType);
        }
        catch (Exception ex)
        {
            // Any exception from any step lands here. The steps after the failing one do not run,
            // so the procedures or tables further down may be left out until the next call.
            d2.sendErrorMail(ex, "13", "i_patch_master");
            // The full exception text, including the stack trace, is written to lbler and made
            // visible.
            lbler.Text = ex.ToString();
            lbler.Visible = true;
        }  
    }




}

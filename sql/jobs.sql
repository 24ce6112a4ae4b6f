CREATE TABLE dbo.jobs(job_id smallint IDENTITY PRIMARY KEY,job_desc varchar(50) NOT NULL,min_lvl tinyint NOT NULL,max_lvl tinyint NOT NULL)
GO
CREATE TYPE dbo.JobsTable AS TABLE(job_id smallint,job_desc varchar(50),max_lvl tinyint,min_lvl tinyint)
GO
CREATE PROC dbo.InsertJobs @tvp1 dbo.JobsTable READONLY AS
INSERT INTO dbo.jobs(job_desc,min_lvl,max_lvl) SELECT job_desc,min_lvl,max_lvl FROM @tvp1

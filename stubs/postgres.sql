-- Stand-in setup, not part of the product: makes PostgreSQL 15 (database kja) take the T-SQL that the
-- KJA service and db/KJA.sql send through the SQL Server stand-in (stubs/SqlServer).
-- Run once as superuser, connected to database kja (pg_cast is per database).

-- unqualified names are dbo's, as on SQL Server
CREATE SCHEMA dbo AUTHORIZATION kja;
ALTER DATABASE kja SET search_path = dbo, public;
-- GetDate() agrees with DateTime.Now of the service on this machine
DO $$ BEGIN EXECUTE format('ALTER DATABASE kja SET timezone = %L', current_setting('TimeZone')); END $$;

-- SQL Server's datetime and GetDate()
CREATE DOMAIN public.datetime AS timestamp(3);
CREATE FUNCTION public.getdate() RETURNS public.datetime LANGUAGE sql STABLE AS 'SELECT localtimestamp(3)::public.datetime';

-- bit columns take 1/0 as on SQL Server
UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'int4'::regtype AND casttarget = 'bit'::regtype;

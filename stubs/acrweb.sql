-- The LETO tables of the clinical system's own database that the update changes, as they stand before it.
SET client_min_messages = warning;
DROP SCHEMA IF EXISTS sqlsuite CASCADE;
DROP TABLE IF EXISTS public."PRACTICE", public."CONTACT", public."EVENT", public."ENCOUNTER";
CREATE TABLE public."PRACTICE" ("PRACTICE_ID" integer PRIMARY KEY, "NAME" varchar(100));
CREATE TABLE public."CONTACT" ("PERSONID" integer, "TYPE" integer, "KEY" varchar(20), "VALUE" varchar(100), CONSTRAINT "PK_CONTACT" PRIMARY KEY ("PERSONID", "TYPE"));
CREATE TABLE public."EVENT" ("EVENT_ID" integer PRIMARY KEY, "READ_CODE" varchar(10));
CREATE TABLE public."ENCOUNTER" ("ENCOUNTER_ID" integer PRIMARY KEY, "ENC_READ_CODE" varchar(10));
CREATE SCHEMA sqlsuite;
CREATE TABLE sqlsuite."APSQLLOCKS" ("LOCKNAME" varchar(50), "LOCKED_AT" timestamp);
INSERT INTO sqlsuite."APSQLLOCKS" VALUES ('SQSRunner', now());

-- The schema named in schema.json and the tables that DalbeBex.cs reads and writes.
-- Each tbl_scheduler row is one job; the arrays are indexed as TriggerSettings describes them.
CREATE SCHEMA IF NOT EXISTS dalbebex;

CREATE TABLE IF NOT EXISTS dalbebex.tbl_projectdetails (
    projectid text,
    projectname text,
    projectpath text,
    bralarixserviceurl text,
    giturl text,
    gitusername text,
    gitpassword text,
    gitemail text,
    iswindows text,
    sship text,
    sshusername text,
    sshpwd text,
    sshhostname text
);

CREATE TABLE IF NOT EXISTS dalbebex.tbl_scheduler (
    jobid text NOT NULL,
    tagname text NOT NULL,
    tag text NOT NULL,
    startdate timestamp NOT NULL,
    enddate timestamp NOT NULL,
    triggertime timestamp NOT NULL,
    enabled boolean NOT NULL DEFAULT true,
    months boolean[] NOT NULL DEFAULT array_fill(false, ARRAY[12]),
    daysofmonth boolean[] NOT NULL DEFAULT array_fill(false, ARRAY[32]),
    dayofweek boolean[] NOT NULL DEFAULT array_fill(false, ARRAY[7]),
    weeknumber boolean[] NOT NULL DEFAULT array_fill(false, ARRAY[5]),
    weekly boolean[] NOT NULL DEFAULT array_fill(false, ARRAY[7]),
    dailyinterval smallint NOT NULL DEFAULT 0,
    onetimeonlyactive boolean NOT NULL DEFAULT false,
    onetimeonlydate timestamp NOT NULL DEFAULT 'epoch',
    iswindow text NOT NULL DEFAULT 'False',
    opdir text,
    projectid text,
    triggerdate timestamp,
    status text
);

CREATE TABLE IF NOT EXISTS dalbebex.tbl_schdulerhistory (
    jobid text,
    jobname text,
    triggerdate timestamp,
    opdir text,
    status text,
    tag text,
    iswindow text,
    subjobid text,
    starttime timestamp,
    endtime timestamp,
    projectid text
);

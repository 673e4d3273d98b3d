-- The VellevanX database on PostgreSQL, behind the SQL Server stand-in (stubs/SqlServer).
-- Names are unquoted (lower case); procedures that callers name VellevanX.X live in schema vellevanx.
CREATE SCHEMA vellevanx;

-- Product types (clientTypeID: 101 books, 102 cards) and their sub types with the page aspect ratio.
CREATE TABLE producttypes (
    producttypepk int PRIMARY KEY,
    name varchar(100) NOT NULL
);
CREATE TABLE productsubtypes (
    productsubtypepk serial PRIMARY KEY,
    producttypepk int NOT NULL,
    clienttypeid int NOT NULL REFERENCES producttypes,
    name varchar(100) NOT NULL,
    ratio double precision NOT NULL
);
INSERT INTO producttypes VALUES (101, 'Book'), (102, 'Card');
INSERT INTO productsubtypes (producttypepk, clienttypeid, name, ratio) VALUES
    (1, 101, 'Square book', 1.0), (2, 101, 'Wide book', 1.2941), (5, 102, 'Folded card', 0.7);

-- Holidays, by group, with their names by language
CREATE TABLE holidaygroups (
    holidaygrouppk varchar(4) PRIMARY KEY
);
CREATE TABLE holidays (
    holidaypk serial PRIMARY KEY,
    holidaygrouppk varchar(4) NOT NULL REFERENCES holidaygroups,
    iscalculated boolean NOT NULL,
    month int,
    day int,
    duration int
);
CREATE TABLE holidaynames (
    holidaypk int NOT NULL REFERENCES holidays,
    language varchar(10) NOT NULL,
    name varchar(200) NOT NULL,
    PRIMARY KEY (holidaypk, language)
);
INSERT INTO holidaygroups VALUES ('US'), ('CA');
INSERT INTO holidays (holidaygrouppk, iscalculated, month, day, duration) VALUES
    ('US', false, 1, 1, 1), ('US', false, 7, 4, 1), ('US', true, NULL, NULL, NULL),
    ('CA', false, 7, 1, 1), ('CA', false, 12, 25, 1);
INSERT INTO holidaynames VALUES
    (1, 'en', 'New Year''s Day'), (1, 'fr', 'Jour de l''An'),
    (2, 'en', 'Independence Day'), (2, 'fr', 'Fête de l''Indépendance'),
    (3, 'en', 'Thanksgiving'), (3, 'fr', 'Action de grâce'),
    (4, 'en', 'Canada Day'), (4, 'fr', 'Fête du Canada'),
    (5, 'en', 'Christmas Day'), (5, 'fr', 'Noël');

-- The holidays of the groups in a list such as 'US,CA,' (all groups when none), named in a language
-- (English where the language has no name).
CREATE FUNCTION vellevanx.getholidays(groups varchar DEFAULT NULL, language varchar DEFAULT 'en')
RETURNS TABLE (holidaygrouppk varchar, enresourcevalue varchar, resourcevalue varchar,
               iscalculated boolean, month int, day int, duration int)
LANGUAGE sql AS $$
    SELECT h.holidaygrouppk, en.name, COALESCE(l.name, en.name), h.iscalculated, h.month, h.day, h.duration
    FROM holidays h
    JOIN holidaynames en ON en.holidaypk = h.holidaypk AND en.language = 'en'
    LEFT JOIN holidaynames l ON l.holidaypk = h.holidaypk AND l.language = getholidays.language
    WHERE getholidays.groups IS NULL OR h.holidaygrouppk = ANY (string_to_array(getholidays.groups, ','))
    ORDER BY h.holidaygrouppk, h.holidaypk
$$;

-- Layout categories by product type, named by language
CREATE TABLE layoutcategories (
    layoutcategorypk serial PRIMARY KEY,
    clienttypeid int NOT NULL REFERENCES producttypes,
    sortorder int NOT NULL DEFAULT 0,
    active boolean NOT NULL DEFAULT true
);
CREATE TABLE layoutcategorynames (
    layoutcategorypk int NOT NULL REFERENCES layoutcategories,
    language varchar(10) NOT NULL,
    name varchar(200) NOT NULL,
    PRIMARY KEY (layoutcategorypk, language)
);
INSERT INTO layoutcategories (clienttypeid, sortorder) VALUES (101, 1), (101, 2), (101, 3), (102, 1);
INSERT INTO layoutcategorynames VALUES
    (1, 'en', 'One photo'), (1, 'fr', 'Une photo'), (2, 'en', 'Two photos'), (2, 'fr', 'Deux photos'),
    (3, 'en', 'Collage'), (4, 'en', 'Card front');

-- The layouts of the metadata site (MDS): a layout document per product type, with its status
CREATE TABLE mdslayouts (
    pk serial PRIMARY KEY,
    type int NOT NULL,
    clienttypeid int NOT NULL,
    status char(1) NOT NULL DEFAULT 'A',
    layoutxml xml NOT NULL
);

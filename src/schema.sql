-- Tables read by SendHOBE.cs, with only the columns its two queries use.

CREATE TABLE MST_GROUP_E (
    GROUP_ID        integer PRIMARY KEY,
    GROUP_SHOW      varchar(100),
    DELETE_FLAG     smallint NOT NULL DEFAULT 0
);

CREATE TABLE MST_HOTEL_E (
    HOTEL_ID        integer PRIMARY KEY,
    HOTEL_NAME      varchar(200),
    SHOP_ID         integer,
    GROUP_ID        integer,
    DELETE_FLAG     smallint NOT NULL DEFAULT 0
);

CREATE TABLE MST_EMPLOYEE (
    EMPLOYEE_ID     integer PRIMARY KEY,
    EMPLOYEE_NAME   varchar(100),
    MAIL            varchar(256),
    STATUS          smallint NOT NULL DEFAULT 1,
    DELETE_FLAG     smallint NOT NULL DEFAULT 0
);

CREATE TABLE MST_EQUIPMENT_E (
    EQUIPMENT_ID    integer PRIMARY KEY,
    EQUIPMENT_TYPE  integer,
    MAKER           varchar(200),
    MODEL_NUMBER    varchar(200),
    DELETE_FLAG     smallint NOT NULL DEFAULT 0
);

CREATE TABLE TBL_HOTEL_HISTORY_O (
    HOTEL_HISTORY_O_ID  integer PRIMARY KEY,
    HOTEL_ID            integer,
    O_DATE              timestamp,
    O_CHARGE            integer,
    O_OBJECT_CODE       integer,
    O_RESPONSE_CLASS    integer,
    O_COLLECT_RANK      integer,
    O_PROPOSAL_CODE     integer,
    O_COMPANION1        integer,
    O_COMPANION2        integer,
    O_OPPOSITE          varchar(200),
    O_METHOD            integer,
    O_HUB_USE           integer,
    O_HUB_PLAN          varchar(200),
    O_MEMO1             text,
    O_MEMO2             text,
    O_MEMO3             text,
    O_MEMO4             text,
    DELETE_FLAG         smallint NOT NULL DEFAULT 0,
    ENTRY_DATE          timestamp NOT NULL DEFAULT now()
);
